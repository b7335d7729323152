/*
 * Builds a .NET generic host for DbContext-backed background work from delegates that the
 * consuming app supplies in an options object. The job list depends on whether a worker is
 * selected: a selected worker's jobs, or otherwise the single selected job. The private
 * CreateBuilder is shared by all entry points. It registers the first job, loads job configuration
 * and base services, adds blob services when enabled, and adds the app's dependencies. The worker
 * path also checks blob storage, validates worker configuration and registers its workers before
 * running.
 */
using BraviNor.Base.Entities;
using BraviNor.Base.Extensions;
using BraviNor.Base.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BraviNor.Base.Runtime;

/// <summary>
/// Builds publisher and worker host graphs from a consuming app's feed
/// definitions. The application supplies its concrete jobs and modules.
/// </summary>
public sealed class FeedBackgroundApplication<TContext>
    where TContext : DbContext
{
    private readonly FeedBackgroundApplicationOptions options;

    public FeedBackgroundApplication(FeedBackgroundApplicationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        this.options = options;
    }

    public HostApplicationBuilder CreateBuilder(string[] args)
    {
        // This uses the same job choice as the worker path but skips the blob check and registers
        // no workers, so it only yields the shared service graph.
        var jobs = options.SelectWorker()?.Jobs ?? [options.SelectJob()];
        return CreateBuilder(args, jobs, requireBlobStorage: false);
    }

    public async Task RunPublisherAsync(string[] args)
    {
        var job = options.SelectJob();
        // The publisher always runs just the selected job, ignoring any worker selection. The host
        // is disposed once RunFeedPublisherAsync completes.
        using var host = CreateBuilder(args, [job], requireBlobStorage: false).Build();
        await host.RunFeedPublisherAsync(job.Name);
    }

    public async Task RunWorkerAsync(string[] args)
    {
        var worker = options.SelectWorker();
        var jobs = worker?.Jobs ?? [options.SelectJob()];
        var builder = CreateBuilder(args, jobs, requireBlobStorage: true);
        // Validation runs after CreateBuilder has loaded job configuration and before any worker
        // is registered.
        builder.Configuration.ValidateFeedWorkerConfiguration(jobs);

        // A null worker means default mode, where jobs holds exactly the one selected job, so
        // jobs[0] is that job.
        if (worker is null)
        {
            options.AddWorker(builder.Services, builder.Configuration, jobs[0]);
        }
        else
        {
            options.AddWorkerGroup(builder.Services, builder.Configuration, worker);
        }

        await builder.Build().RunAsync();
    }

    private HostApplicationBuilder CreateBuilder(
        string[] args,
        IReadOnlyList<FeedJobDefinition> jobs,
        bool requireBlobStorage)
    {
        ArgumentNullException.ThrowIfNull(args);
        // An empty list, such as a worker definition with no jobs, is rejected here before jobs[0]
        // is read below.
        if (jobs.Count == 0)
        {
            throw new InvalidOperationException("A background host requires at least one job.");
        }

        var builder = Host.CreateApplicationBuilder(args);

        // Keep the first job available for single-job infrastructure.
        builder.Services.AddSingleton(jobs[0]);
        // A missing or unset key reads as false, so blob services stay off unless configured.
        var blobsEnabled = builder.Configuration
            .GetValue<bool>("FeedStorage:BlobsEnabled");

        // Only RunWorkerAsync asks for this check. For example, a worker with two jobs where one
        // requires blobs and the flag is unset throws here, before any configuration is loaded.
        if (requireBlobStorage &&
            jobs.Any(job => job.RequiresBlobStorage) &&
            !blobsEnabled)
        {
            throw new InvalidOperationException(
                "This worker includes asset/cache jobs. Set FeedStorage__BlobsEnabled=true.");
        }

        // The returned credential is passed to both the base background services and the blob
        // services.
        var credential = builder.LoadFeedJobConfiguration(
            jobs,
            useBlobs: blobsEnabled);

        builder.AddBaseBackgroundServices<TContext>(
            feedConfigurations: options.GetModules(jobs),
            configureOptions: baseOptions =>
                options.ConfigureBaseOptions?.Invoke(builder.Configuration, baseOptions),
            credential: credential);

        if (blobsEnabled)
        {
            builder.AddBaseBlobServices(credential);
        }

        // This runs last, after base and blob services are registered, and receives the full job
        // list. It is skipped when AddDependencies is null.
        options.AddDependencies?.Invoke(
            builder.Services,
            builder.Configuration,
            jobs);

        return builder;
    }
}

public sealed class FeedBackgroundApplicationOptions
{
    /// <summary>Selects the job for the default single-job runtime.</summary>
    public required Func<FeedJobDefinition> SelectJob { get; init; }

    /// <summary>Returns null in default mode, when no worker is selected.</summary>
    public required Func<FeedWorkerDefinition?> SelectWorker { get; init; }

    /// <summary>Supplies exactly one selected job's module or a selected worker's modules.</summary>
    public required Func<
        IReadOnlyList<FeedJobDefinition>,
        IEnumerable<IFeedConfiguration>> GetModules { get; init; }

    /// <summary>Registers the worker for a single job in default mode.</summary>
    public required Action<
        IServiceCollection,
        IConfiguration,
        FeedJobDefinition> AddWorker { get; init; }

    /// <summary>Registers the workers for a selected worker group.</summary>
    public required Action<
        IServiceCollection,
        IConfiguration,
        FeedWorkerDefinition> AddWorkerGroup { get; init; }

    /// <summary>Optional application dependencies shared by selected publisher/worker code.</summary>
    public Action<
        IServiceCollection,
        IConfiguration,
        IReadOnlyList<FeedJobDefinition>>? AddDependencies { get; init; }

    /// <summary>
    /// When set, this is invoked from the configureOptions callback given to
    /// AddBaseBackgroundServices, with the host configuration. When null, that callback does
    /// nothing.
    /// </summary>
    public Action<IConfiguration, BaseServiceOptions>? ConfigureBaseOptions { get; init; }
}
