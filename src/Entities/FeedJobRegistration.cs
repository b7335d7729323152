using System.Reflection;

using BraviNor.Base.Attributes;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Extensions;

using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Entities;

/// <summary>
/// Describes one deployable worker job provider.
/// </summary>
public sealed class FeedJobRegistration
{
    /// <summary>
    /// Kept as a factory so feed modules are built only when requested.
    /// </summary>
    private readonly Func<IFeedConfiguration[]> createModules;

    private readonly Action<Microsoft.Extensions.DependencyInjection.IServiceCollection, IConfiguration> registerWorker;

    private readonly Action<FeedWorkerGroupBuilder, string, string, bool> registerGroupJob;

    /// <summary>
    /// Gets the stable catalogue definition.
    /// </summary>
    public FeedJobDefinition Definition { get; }

    /// <summary>
    /// Gets the concrete job type.
    /// </summary>
    public Type JobType { get; }

    private FeedJobRegistration(
        FeedJobDefinition definition,
        Type jobType,
        Func<IFeedConfiguration[]> createModules,
        Action<Microsoft.Extensions.DependencyInjection.IServiceCollection, IConfiguration> registerWorker,
        Action<FeedWorkerGroupBuilder, string, string, bool> registerGroupJob)
    {
        Definition = definition;
        JobType = jobType;
        this.createModules = createModules;
        this.registerWorker = registerWorker;
        this.registerGroupJob = registerGroupJob;
    }

    /// <summary>
    /// Creates an immutable registration for a concrete worker job.
    /// </summary>
    /// <typeparam name="TJob">The concrete job type.</typeparam>
    /// <param name="definition">The stable catalogue definition.</param>
    /// <param name="createModules">The factory used to instantiate the job's feeds.</param>
    /// <returns>An immutable job registration.</returns>
    public static FeedJobRegistration Create<TJob>(
        FeedJobDefinition definition,
        Func<IFeedConfiguration[]> createModules)
        where TJob : class, IJob
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(createModules);

        var jobType = typeof(TJob);

        // Every job type must carry a JobAttribute, since its name and cron expression are checked
        // against the catalogue entry below.
        var jobAttribute = jobType.GetCustomAttribute<JobAttribute>()
            ?? throw new InvalidOperationException("The worker job must have a JobAttribute");

        // Rejecting abstract types here surfaces the error at registration rather than when the
        // worker later tries to construct the job.
        if (jobType.IsAbstract)
        {
            throw new InvalidOperationException("Worker jobs must be concrete.");
        }

        // Only the attribute name is lower-cased before comparison, so catalogue names must
        // already be lower-case; the cron expression must match exactly, character for character.
        if (jobAttribute.Name.ToLowerInvariant() != definition.Name ||
            jobAttribute.Expression != definition.CronUtc)
        {
            throw new InvalidOperationException($"The catalogue schedule/name does not match {jobType.Name}.");
        }

        // Both delegates capture TJob and the definition, so later callers can register the worker
        // without knowing the generic type; the parallel-execution setting always comes from the
        // catalogue.
        return new FeedJobRegistration(
            definition,
            jobType,
            createModules,
            (services, configuration) => services.AddFeedQueueWorker<TJob>(
                configuration,
                definition.AllowParallelExecutions),
                (builder, queue, poisonQueue, enabled) => builder.Add<TJob>(
                    queue,
                    poisonQueue,
                    definition.AllowParallelExecutions,
                    enabled));
    }

    /// <summary>
    /// Instantiates the feeds owned by this job.
    /// </summary>
    public IFeedConfiguration[] Modules()
    {
        // The factory runs on every call, so each call may return a fresh set of feed instances.
        return createModules();
    }

    /// <summary>
    /// Registers the isolated queue worker for this job.
    /// </summary>
    public void AddWorker(Microsoft.Extensions.DependencyInjection.IServiceCollection services, IConfiguration configuration)
    {
        registerWorker(services, configuration);
    }

    /// <summary>
    /// Adds this job to a combined worker.
    /// </summary>
    public void AddToGroup(FeedWorkerGroupBuilder builder, string queueName, string poisonQueueName, bool enabled = true)
    {
        registerGroupJob(builder, queueName, poisonQueueName, enabled);
    }
}
