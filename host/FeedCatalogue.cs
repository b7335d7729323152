/*
 * Defines the host's two queue jobs, derives the job list, worker groups and per-job queue names
 * from them, and wires these into the background application and the runtime options.
 * Registrations is the single source: Jobs, Workers and Queues are computed from it when the class
 * initializes, and Registration maps a definition back to its registration. SelectJob and
 * SelectWorker read environment variables to choose what a process runs. CreateApplication passes
 * them, with per-job service callbacks, to FeedBackgroundApplication, and CreateRuntimeOptions
 * wraps that application for FeedRuntime.
 */
using BraviNor.Base.Commands;
using BraviNor.Base.Data;
using BraviNor.Base.Entities;
using BraviNor.Base.Extensions;
using BraviNor.Base.Helpers;
using BraviNor.Base.Host.Jobs;
using BraviNor.Base.Runtime;
using Microsoft.EntityFrameworkCore;

namespace BraviNor.Base.Host;

/// <summary>
/// The program's jobs, their workers and queues, and the runtime built from them.
/// </summary>
public static class FeedCatalogue
{
    /// <summary>
    /// Each registration pairs a definition with a factory for the job's modules. The totals job
    /// runs every 15 minutes and has no modules. The snapshot job runs hourly in the "assets"
    /// worker group, needs blob storage, and gets SnapshotModule for the container client it takes.
    /// </summary>
    public static readonly FeedJobRegistration[] Registrations =
    [
        FeedJobRegistration.Create<TotalsJob>(
            new FeedJobDefinition("totals", "Totals", "*/15 * * * *", ["Totals:*"], []),
            () => []),
        FeedJobRegistration.Create<SnapshotJob>(
            new FeedJobDefinition("snapshot", "Snapshots", "0 * * * *", ["Snapshot:*"], [],
                WorkerGroup: "assets", RequiresBlobStorage: true),
            () => [new SnapshotModule()]),
    ];

    /// <summary>
    /// Static fields initialize in textual order, so Registrations must stay above Jobs, and Jobs
    /// above Workers and Queues, or they would read a null array.
    /// </summary>
    public static readonly FeedJobDefinition[] Jobs = [.. Registrations.Select(registration => registration.Definition)];

    /// <summary>
    /// The "assets" group, which the snapshot job names, gets default worker settings.
    /// </summary>
    public static readonly IReadOnlyList<FeedWorkerDefinition> Workers = FeedWorkerCatalog.Build(
        Jobs, new Dictionary<string, FeedWorkerSettings> { ["assets"] = new() });

    /// <summary>Each job has its own execution queue and poison queue.</summary>
    public static readonly FeedExecutionQueueMap Queues = new(Jobs.ToDictionary(job => job.Name, job => $"{job.Name}-executions"));

    /// <summary>
    /// For example, "snapshot" gets "snapshot-poison", next to its execution queue
    /// "snapshot-executions".
    /// </summary>
    public static string PoisonQueue(string jobName) => $"{jobName}-poison";

    /// <summary>The job named by FEED_JOB_NAME.</summary>
    public static FeedJobDefinition SelectJob()
    {
        var name = Environment.GetEnvironmentVariable("FEED_JOB_NAME");
        if (string.IsNullOrWhiteSpace(name))
        {
            // A missing or blank value lists the valid names, for example "Set FEED_JOB_NAME to
            // one of: totals, snapshot".
            throw new ArgumentException("Set FEED_JOB_NAME to one of: " + string.Join(", ", Jobs.Select(job => job.Name)));
        }
        // The value is trimmed and lower-cased first, so " Totals " selects "totals".
        return Jobs.SingleOrDefault(job => job.Name == name.Trim().ToLowerInvariant())
            ?? throw new ArgumentException($"Unknown FEED_JOB_NAME '{name}'.");
    }

    /// <summary>The worker named by FEED_WORKER_NAME, or null for the default single-job mode.</summary>
    public static FeedWorkerDefinition? SelectWorker()
    {
        var name = Environment.GetEnvironmentVariable("FEED_WORKER_NAME");
        // This uses the same normalization as SelectJob. When the variable is unset the result is
        // null, and the application runs one job rather than a group.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : Workers.SingleOrDefault(worker => worker.Name == name.Trim().ToLowerInvariant())
                ?? throw new ArgumentException($"Unknown FEED_WORKER_NAME '{name}'.");
    }

    /// <summary>
    /// Each call builds a new application.
    /// </summary>
    public static FeedBackgroundApplication<FeedContext> CreateApplication() => new(new FeedBackgroundApplicationOptions
    {
        SelectJob = SelectJob,
        SelectWorker = SelectWorker,
        GetModules = jobs => jobs.SelectMany(job => Registration(job).Modules()),
        AddWorker = (services, configuration, job) =>
        {
            // The single-job worker reads its queues from these settings.
            ((IConfigurationBuilder)configuration).AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FEED_EXECUTION_QUEUE_NAME"] = Queues.GetQueueName(job.Name),
                ["FEED_EXECUTION_POISON_QUEUE_NAME"] = PoisonQueue(job.Name),
            });
            // The queue names are added to the configuration before the worker is registered, so
            // the worker can read them.
            Registration(job).AddWorker(services, configuration);
        },
        AddWorkerGroup = (services, configuration, worker) => services.AddFeedQueueWorkerGroup(
            configuration, worker.Name, group =>
            {
                foreach (var job in worker.Jobs)
                {
                    // In group mode each job's queue names are passed directly instead of through
                    // configuration.
                    Registration(job).AddToGroup(group, Queues.GetQueueName(job.Name), PoisonQueue(job.Name));
                }
            }),
        // Runs before every other hosted service, so the table and queues exist when they start.
        AddDependencies = (services, _, _) =>
            services.Insert(0, ServiceDescriptor.Singleton<IHostedService, LocalStorageSetup>()),
        ConfigureBaseOptions = (_, options) => options.ExecutionQueues = Queues,
    });

    public static FeedRuntimeOptions CreateRuntimeOptions()
    {
        // One application instance backs the publisher, worker, review and check-sql paths, so
        // they all use the same builder.
        var application = CreateApplication();
        return new FeedRuntimeOptions
        {
            CreateWorkerManifest = () => FeedWorkerCatalog.CreateManifest(Jobs, Workers),
            SelectJob = SelectJob,
            RunPublisherAsync = application.RunPublisherAsync,
            RunWorkerAsync = application.RunWorkerAsync,
            // FeedRuntime passes the review arguments without their verb; the command expects it.
            RunReviewAsync = args => FeedPoisonReviewCommand.RunAsync(["review", .. args], SelectJob, application.CreateBuilder),
            Commands = new Dictionary<string, Func<string[], Task<int>>>
            {
                ["check-sql"] = args => FeedSqlConnectivityCommand.RunAsync<FeedContext>(
                    args, Jobs, application.CreateBuilder, CountFeedsAsync),
            },
        };
    }

    /// <summary>
    /// Single throws when no registration has an equal definition. Every entry of Jobs comes from
    /// Registrations, so each of them matches.
    /// </summary>
    private static FeedJobRegistration Registration(FeedJobDefinition job) =>
        Registrations.Single(registration => registration.Definition == job);

    private static async Task<int> CountFeedsAsync(FeedContext context, FeedJobDefinition job, CancellationToken cancellationToken)
    {
        // This matches ApiName exactly, without trimming or case folding.
        var count = await context.Feed.CountAsync(feed => feed.ApiName == job.Name, cancellationToken);
        Console.WriteLine($"{job.Name}: {count} feeds.");
        // Zero is the command's exit code once the count is printed.
        return 0;
    }
}
