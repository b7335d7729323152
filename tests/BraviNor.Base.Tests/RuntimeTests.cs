/*
 * Exercises the runtime's command-line entry and the web API's log hub. It covers the
 * describe-workers and describe-job manifests, the SQL connectivity check, and role validation.
 * Commands run through Sandbox.CaptureAsync so their exit code and console text can be asserted.
 * FEED_JOB_NAME is set and cleared around the calls that read it. The last test hosts the API in
 * memory and listens on its SignalR hub.
 */
using System.Text.Json;
using BraviNor.Base.Commands;
using BraviNor.Base.Data;
using BraviNor.Base.Host;
using BraviNor.Base.Runtime;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;

namespace BraviNor.Base.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task DescribeWorkersPrintsTheProgramsManifest()
    {
        var run = await Sandbox.CaptureAsync(async () =>
            (await FeedRuntime.TryRunAsync(["describe-workers"], null, FeedCatalogue.CreateRuntimeOptions()))!.Value);

        Assert.Equal(0, run.Exit);
        var workers = JsonDocument.Parse(run.Out).RootElement.GetProperty("workers");
        // Workers are listed in catalogue order, with totals before assets.
        Assert.Equal(["totals", "assets"], workers.EnumerateArray().Select(worker => worker.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task DescribeJobNeedsFeedJobName()
    {
        // Clearing the variable first keeps the missing case independent of the machine's
        // environment. "Describe-Job" still reaches the FEED_JOB_NAME check, which shows the
        // command name is matched regardless of case.
        Environment.SetEnvironmentVariable("FEED_JOB_NAME", null);
        var missing = await Sandbox.CaptureAsync(async () =>
            (await FeedRuntime.TryRunAsync(["Describe-Job"], null, FeedCatalogue.CreateRuntimeOptions()))!.Value);
        Environment.SetEnvironmentVariable("FEED_JOB_NAME", "snapshot");
        var selected = await Sandbox.CaptureAsync(async () =>
            (await FeedRuntime.TryRunAsync(["describe-job"], null, FeedCatalogue.CreateRuntimeOptions()))!.Value);
        Environment.SetEnvironmentVariable("FEED_JOB_NAME", null);

        Assert.Equal(1, missing.Exit);
        Assert.Contains("FEED_JOB_NAME", missing.Error);
        Assert.Equal(0, selected.Exit);
        // The snapshot job belongs to the assets worker group.
        Assert.Equal("assets", JsonDocument.Parse(selected.Out).RootElement.GetProperty("WorkerGroup").GetString());
    }

    [Fact]
    public async Task CheckSqlPrintsEachJobsFeedCountAndFailsOnAFailedCheck()
    {
        var sandbox = new Sandbox();
        sandbox.AddFeed("totals", "1,2");
        sandbox.AddFeed("totals", "3");
        Environment.SetEnvironmentVariable("FEED_JOB_NAME", "totals");
        // The check-sql entry is taken from the catalogue's command table and given only the
        // sandbox settings.
        var check = await Sandbox.CaptureAsync(() => FeedCatalogue.CreateRuntimeOptions().Commands["check-sql"](sandbox.Args()));
        Environment.SetEnvironmentVariable("FEED_JOB_NAME", null);
        // Here the command gets only the echo job and a check delegate that completes with 1, and
        // the run is expected to exit with 1.
        var failed = await Sandbox.CaptureAsync(() => FeedSqlConnectivityCommand.RunAsync<FeedsContext>(
            sandbox.Args(), [Sandbox.Echo], sandbox.Application().CreateBuilder, (_, _, _) => Task.FromResult(1)));

        Assert.Equal(0, check.Exit);
        Assert.Contains("SQL connectivity check returned 1.", check.Out);
        // Feed counts are reported per job: two totals feeds and none for snapshot.
        Assert.Contains("totals: 2 feeds.", check.Out);
        Assert.Contains("snapshot: 0 feeds.", check.Out);
        Assert.Equal(1, failed.Exit);
    }

    [Fact]
    public async Task UnknownRoleIsRejected()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            FeedRuntime.TryRunAsync([], "Scheduler", FeedCatalogue.CreateRuntimeOptions()));

        Assert.Contains("Scheduler", error.Message);
    }

    [Fact]
    public async Task PostedLogReachesHubClients()
    {
        await using var api = new WebApplicationFactory<Program>();
        var server = api.Server;
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, "hubs/logs"), options =>
            {
                // The hub client sends its HTTP through the in-memory test server's handler. Long
                // polling is used because it needs nothing beyond those HTTP calls.
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => server.CreateHandler();
            })
            .Build();
        var received = new TaskCompletionSource<JsonElement>();
        // The first Log broadcast completes the task. A second one would throw, because SetResult
        // may only succeed once.
        hub.On<JsonElement>("Log", received.SetResult);
        await hub.StartAsync();

        using var response = await api.CreateClient().PostAsync("/Logs",
            new StringContent("""{"message":"import done"}""", System.Text.Encoding.UTF8, "application/json"));

        response.EnsureSuccessStatusCode();
        // The wait is bounded, so a missing broadcast fails after ten seconds instead of hanging
        // the run.
        var log = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("import done", log.GetProperty("message").GetString());
    }
}
