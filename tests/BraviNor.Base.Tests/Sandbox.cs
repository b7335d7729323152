/*
 * Gives each test its own storage and database. That means a uniquely named execution table, a
 * work queue and a poison queue per job on development storage, and a database file built from
 * schema.sql in the constructor. Helpers seed feeds, read queue messages and execution states,
 * build the settings that point a host at these resources, and wire the background application to
 * the echo and other jobs. CaptureAsync swaps the process console, and tests set environment
 * variables and share the jobs' static run logs, so test parallelization is turned off for the
 * assembly.
 */
using System.Collections.Concurrent;
using Azure.Data.Tables;
using Azure.Storage.Queues;
using BraviNor.Base.Attributes;
using BraviNor.Base.Data;
using BraviNor.Base.Entities;
using BraviNor.Base.Extensions;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviNor.Base.Tests;

/// <summary>
/// One test's own execution table, queues and SQLite database (from host/schema.sql) on Azurite.
/// </summary>
internal sealed class Sandbox
{
    /// <summary>
    /// The same development storage connection serves queues and tables, so every sandbox talks to
    /// the local emulator.
    /// </summary>
    private const string Storage = "UseDevelopmentStorage=true";
    /// <summary>
    /// Echo gives no worker group, while Other names the "both" group that the group worker test
    /// uses.
    /// </summary>
    public static readonly FeedJobDefinition Echo = new("echo", "Echo", "* * * * *", [], []);
    public static readonly FeedJobDefinition Other = new("other", "Other", "* * * * *", [], [], WorkerGroup: "both");

    /// <summary>
    /// Twelve hex digits of a new GUID after a "t" make the name unique per test and lowercase, and
    /// start it with a letter as table names require.
    /// </summary>
    public string Name { get; } = "t" + Guid.NewGuid().ToString("N")[..12];
    public string Database => Path.Combine(Path.GetTempPath(), Name + ".db");
    /// <summary>
    /// MessageEncoding None sends and reads bodies as plain text without Base64, which is how
    /// Messages parses them.
    /// </summary>
    public QueueServiceClient Queues { get; } = new(Storage, new QueueClientOptions { MessageEncoding = QueueMessageEncoding.None });
    /// <summary>
    /// A new client is created on each access. The table named after the sandbox holds this test's
    /// execution records.
    /// </summary>
    public TableClient Table => new(Storage, Name);

    public Sandbox()
    {
        using var context = Context();
        // The schema script is copied beside the test assembly and run as one raw command against
        // the new database.
        context.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        Table.CreateIfNotExists();
        // Each job gets a queue named sandbox-job and a second named sandbox-job-poison.
        foreach (var job in new[] { Echo, Other })
        {
            Queue(job.Name).CreateIfNotExists();
            Queue(job.Name, poison: true).CreateIfNotExists();
        }
    }

    public QueueClient Queue(string job, bool poison = false) =>
        Queues.GetQueueClient($"{Name}-{job}" + (poison ? "-poison" : ""));

    public FeedsContext Context()
    {
        var options = new DbContextOptionsBuilder<FeedsContext>();
        options.UseSqlServer($"Data Source={Database}");
        return new FeedsContext(options.Options);
    }

    /// <summary>
    /// Passing an execution id makes the feed a pending initial import: the id and the request time
    /// are set together or both left null. It returns the id assigned on save.
    /// </summary>
    public int AddFeed(string job, string arguments, Guid? initialImport = null)
    {
        using var context = Context();
        var feed = new Feed
        {
            ApiName = job,
            Arguments = arguments,
            InitialImportExecutionId = initialImport,
            InitialImportRequestedAtUtc = initialImport is null ? null : DateTimeOffset.UtcNow,
        };
        context.Add(feed);
        context.SaveChanges();
        return feed.Id;
    }

    /// <summary>
    /// Execution rows are keyed execution-{id:N}, and the result is null when no such row exists.
    /// </summary>
    public string? State(Guid executionId) =>
        Table.Query<TableEntity>(row => row.RowKey == $"execution-{executionId:N}").SingleOrDefault()?.GetString("State");

    /// <summary>
    /// A peek leaves messages in place but sees at most 32 visible ones, so messages hidden by a
    /// claim are missed.
    /// </summary>
    public FeedExecutionMessage[] Messages(string job, bool poison = false) =>
        [.. Queue(job, poison).PeekMessages(32).Value.Select(message =>
            System.Text.Json.JsonSerializer.Deserialize<FeedExecutionMessage>(message.Body.ToString(), Json))];

    /// <summary>Counts hidden messages too, unlike a peek.</summary>
    public int Count(string job, bool poison = false) => Queue(job, poison).GetProperties().Value.ApproximateMessagesCount;

    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The console writers are process-wide, so the originals are restored in finally even when run
    /// throws. The captured text is read before the writers are disposed.
    /// </summary>
    public static async Task<(int Exit, string Out, string Error)> CaptureAsync(Func<Task<int>> run)
    {
        var (output, error) = (Console.Out, Console.Error);
        using var capturedOut = new StringWriter();
        using var capturedError = new StringWriter();
        Console.SetOut(capturedOut);
        Console.SetError(capturedError);
        try
        {
            var exit = await run();
            return (exit, capturedOut.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>
    /// Every connection points at this sandbox. Extra settings come last, and the command-line
    /// provider lets a later key override an earlier one, so --FeedWorker:Enabled=false wins over
    /// the default above. Zero retry delays and a 200 ms poll keep worker tests short.
    /// </summary>
    public string[] Args(params string[] settings) =>
    [
        $"--APPLICATIONDB_CONNECTION_STRING=Data Source={Database}",
        $"--QUEUE_STORAGE_URI={Storage}",
        $"--TABLE_STORAGE_URI={Storage}",
        $"--FEED_EXECUTION_TABLE_NAME={Name}",
        $"--FEED_EXECUTION_QUEUE_NAME={Queue("echo").Name}",
        $"--FEED_EXECUTION_POISON_QUEUE_NAME={Queue("echo", poison: true).Name}",
        "--TEAMS_WEBHOOK_URL=http://127.0.0.1:9/",
        "--FeedPublishing:Enabled=true",
        "--FeedWorker:Enabled=true",
        "--FeedWorker:PollInterval=00:00:00.200",
        "--FeedWorker:FirstRetryDelay=00:00:00",
        "--FeedWorker:SecondRetryDelay=00:00:00",
        .. settings,
    ];

    /// <summary>The start as a program joins it, with this sandbox's jobs and queues.</summary>
    public FeedBackgroundApplication<FeedsContext> Application(
        FeedWorkerDefinition? worker = null, Action<IServiceCollection>? dependencies = null, FeedJobDefinition? job = null) =>
        new(new FeedBackgroundApplicationOptions
        {
            SelectJob = () => job ?? Echo,
            SelectWorker = () => worker,
            GetModules = _ => [],
            AddWorker = (services, configuration, _) => services.AddFeedQueueWorker<EchoJob>(configuration),
            AddWorkerGroup = (services, configuration, group) => services.AddFeedQueueWorkerGroup(
                configuration, group.Name, builder => builder
                    .Add<EchoJob>(Queue("echo").Name, Queue("echo", poison: true).Name)
                    .Add<OtherJob>(Queue("other").Name, Queue("other", poison: true).Name)),
            AddDependencies = (services, _, _) => dependencies?.Invoke(services),
            ConfigureBaseOptions = (_, options) => options.ExecutionQueues = new FeedExecutionQueueMap(
                new Dictionary<string, string> { ["echo"] = Queue("echo").Name, ["other"] = Queue("other").Name }),
        });

    /// <summary>Registers a service that stops the host once the condition holds (at most 60 seconds).</summary>
    public static Action<IServiceCollection> StopWhen(Func<Task<bool>> done, Action<IServiceCollection>? more = null) =>
        services =>
        {
            // Extra registrations run before the stopper is added.
            more?.Invoke(services);
            services.AddHostedService(provider => new Stopper(provider.GetRequiredService<IHostApplicationLifetime>(), done));
        };

    /// <summary>
    /// Polls the condition every 200 ms and stops the application once it holds or 60 seconds pass.
    /// A test that never reaches its state still ends, and then fails on its assertions.
    /// </summary>
    private sealed class Stopper(IHostApplicationLifetime lifetime, Func<Task<bool>> done) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline && !await done())
            {
                // Cancelling the stopping token ends the wait early.
                await Task.Delay(200, stoppingToken);
            }
            lifetime.StopApplication();
        }
    }
}

/// <summary>
/// Records every argument string in a static queue shared across tests, which is why tests look for
/// arguments containing their sandbox name. Arguments starting with "fail" throw, which lets tests
/// drive retries and poisoning.
/// </summary>
[Job("echo", "* * * * *")]
public sealed class EchoJob : IJob
{
    public static readonly ConcurrentQueue<string> Runs = new();

    public Task Execute(string arguments, CancellationToken cancellationToken)
    {
        Runs.Enqueue(arguments);
        return arguments.StartsWith("fail") ? throw new InvalidOperationException("echo failed") : Task.CompletedTask;
    }
}

/// <summary>
/// Works like EchoJob but never fails, recording runs for the other job.
/// </summary>
[Job("other", "* * * * *")]
public sealed class OtherJob : IJob
{
    public static readonly ConcurrentQueue<string> Runs = new();

    public Task Execute(string arguments, CancellationToken cancellationToken)
    {
        Runs.Enqueue(arguments);
        return Task.CompletedTask;
    }
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// Starts at the current time and moves only when a test sets Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public override DateTimeOffset GetUtcNow() => Now;
}
