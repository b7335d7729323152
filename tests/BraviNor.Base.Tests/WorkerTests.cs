/*
 * Runs the publisher and the queue worker against a sandbox end to end. A published execution
 * completes once, a failing job is retried and poisoned, the per-job gate admits one execution, an
 * unreadable message goes to poison raw, and a group worker serves two jobs. Each worker run stops
 * through Sandbox.StopWhen once queue counts or table states reach the expected values. Counts are
 * used instead of peeks because claimed messages are hidden from peeks. Job arguments include the
 * sandbox name because the jobs' run logs are static.
 */
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Tests;

public class WorkerTests
{
    [Fact]
    public async Task PublishedExecutionRunsOnceAndItsMessageIsDeleted()
    {
        var sandbox = new Sandbox();
        var feed = sandbox.AddFeed("echo", "run-" + sandbox.Name);
        // The publisher is awaited to completion without a stopper, and afterwards the echo queue
        // holds one message for the feed.
        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        var execution = Assert.Single(sandbox.Messages("echo")).ExecutionId;

        // The stop condition needs both the Completed state and an empty queue, so the host keeps
        // running until the message is deleted after success.
        await sandbox.Application(dependencies: Sandbox.StopWhen(() =>
                Task.FromResult(sandbox.State(execution) == "Completed" && sandbox.Count("echo") == 0)))
            .RunWorkerAsync(sandbox.Args());

        Assert.Equal("Completed", sandbox.State(execution));
        Assert.Equal(0, sandbox.Count("echo"));
        // Exactly one run with this argument shows the execution was not repeated.
        Assert.Single(EchoJob.Runs, run => run == "run-" + sandbox.Name);
        using var context = sandbox.Context();
        // A successful run stamps the feed's LastFetched.
        Assert.NotNull(context.Feed.Single(row => row.Id == feed).LastFetched);
    }

    [Fact]
    public async Task FailingJobIsRetriedThenPoisonedOnItsThirdAttempt()
    {
        var sandbox = new Sandbox();
        var notifier = new CountingNotifier();
        sandbox.AddFeed("echo", "fail-" + sandbox.Name);
        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        var execution = Assert.Single(sandbox.Messages("echo")).ExecutionId;

        // A counting notifier replaces the registered one so the poison notification can be
        // checked.
        await sandbox.Application(dependencies: Sandbox.StopWhen(
                () => Task.FromResult(sandbox.Count("echo", poison: true) == 1 && sandbox.Count("echo") == 0),
                services => services.AddSingleton<IFeedFailureNotifier>(notifier)))
            .RunWorkerAsync(sandbox.Args());

        // Three runs with zero retry delays: the first attempt and two retries. After the third,
        // the message moves to the poison queue and the state becomes Poisoned.
        Assert.Equal(3, EchoJob.Runs.Count(run => run == "fail-" + sandbox.Name));
        Assert.Equal("Poisoned", sandbox.State(execution));
        // The notifier is called once, with the execution-prefixed poison id.
        Assert.Equal([$"execution-{execution:N}"], notifier.PoisonIds);
        Assert.Equal(0, sandbox.Count("echo"));
    }

    [Fact]
    public async Task OneExecutionOfAJobHoldsTheGateAndAStaleMessageClaimsTheSlotsOwn()
    {
        var sandbox = new Sandbox();
        sandbox.AddFeed("echo", "a");
        sandbox.AddFeed("echo", "b");
        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        // Two feeds of one job give two messages from a single publisher pass.
        var messages = sandbox.Messages("echo");
        // Only the store is needed, so the host is built but never started.
        using var host = sandbox.Application().CreateBuilder(sandbox.Args()).Build();
        var store = host.Services.GetRequiredService<IFeedProcessingStore>();
        var lease = TimeSpan.FromMinutes(1);

        // A message for the same slot under an unknown execution id is still processed. However,
        // the claim it receives is for the execution already recorded for that slot, which is
        // messages[0]'s own.
        var stale = await store.TryAcquireAsync(messages[0] with { ExecutionId = Guid.NewGuid() }, lease, CancellationToken.None);
        // While that claim is held, both the real message and the other feed's message are Busy,
        // so one execution at a time holds the job's gate.
        var own = await store.TryAcquireAsync(messages[0], lease, CancellationToken.None);
        var otherFeed = await store.TryAcquireAsync(messages[1], lease, CancellationToken.None);

        Assert.Equal(FeedExecutionDisposition.Process, stale.Disposition);
        Assert.Equal(messages[0].ExecutionId, stale.Claim!.Message.ExecutionId);
        Assert.Equal(FeedExecutionDisposition.Busy, own.Disposition);
        Assert.Equal(FeedExecutionDisposition.Busy, otherFeed.Disposition);
        // The holder can still renew its claim.
        Assert.True(await store.RenewAsync(stale.Claim, lease, CancellationToken.None));
    }

    [Fact]
    public async Task UnreadableMessageBecomesRawPoison()
    {
        var sandbox = new Sandbox();
        var notifier = new CountingNotifier();
        // Plain text that does not parse as an execution message.
        await sandbox.Queue("echo").SendMessageAsync("not a feed execution");

        await sandbox.Application(dependencies: Sandbox.StopWhen(
                () => Task.FromResult(sandbox.Count("echo", poison: true) == 1 && sandbox.Count("echo") == 0),
                services => services.AddSingleton<IFeedFailureNotifier>(notifier)))
            .RunWorkerAsync(sandbox.Args());

        // The poison queue body is a poison record. A raw record has no parsed message and a raw-
        // prefixed id, and that id is what the notifier receives.
        var poison = System.Text.Json.JsonSerializer.Deserialize<FeedPoisonRecord>(
            sandbox.Queue("echo", poison: true).PeekMessages(1).Value[0].Body.ToString(), Sandbox.Json);
        Assert.StartsWith("raw-", poison.PoisonId);
        Assert.Null(poison.Message);
        Assert.Equal([poison.PoisonId], notifier.PoisonIds);
    }

    [Fact]
    public async Task GroupWorkerServesEachJobFromItsOwnQueue()
    {
        var sandbox = new Sandbox();
        sandbox.AddFeed("echo", "group-" + sandbox.Name);
        sandbox.AddFeed("other", "group-" + sandbox.Name);
        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        // Publishing covers only the selected job, so the other job needs its own publisher run.
        await sandbox.Application(job: Sandbox.Other).RunPublisherAsync(sandbox.Args());
        var executions = sandbox.Messages("echo").Concat(sandbox.Messages("other")).Select(message => message.ExecutionId).ToArray();
        // A worker definition that names both jobs makes the application select a group worker.
        // Its registration in Sandbox.Application binds each job to its own queue.
        var worker = new FeedWorkerDefinition("both", 0.5, "1Gi", 0, 1, 1, [Sandbox.Echo, Sandbox.Other]);

        // The host stops once both job queues are empty.
        await sandbox.Application(worker, Sandbox.StopWhen(() =>
                Task.FromResult(sandbox.Count("echo") + sandbox.Count("other") == 0)))
            .RunWorkerAsync(sandbox.Args());

        Assert.Equal(2, executions.Length);
        Assert.All(executions, execution => Assert.Equal("Completed", sandbox.State(execution)));
        Assert.Contains("group-" + sandbox.Name, EchoJob.Runs);
        Assert.Contains("group-" + sandbox.Name, OtherJob.Runs);
    }

    /// <summary>
    /// Records poison ids in call order and ignores the other arguments.
    /// </summary>
    private sealed class CountingNotifier : IFeedFailureNotifier
    {
        public List<string> PoisonIds { get; } = [];

        public Task NotifyAsync(string scope, string jobName, string poisonId, string reason, CancellationToken cancellationToken)
        {
            PoisonIds.Add(poisonId);
            return Task.CompletedTask;
        }
    }
}
