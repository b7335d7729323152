/*
 * Drives the poison review command through its list, inspect, close and replay verbs against a
 * sandbox. Poisoned executions are seeded through the execution table store's own publish, claim
 * and poison steps. Each review call builds its host from the sandbox settings plus any per-call
 * overrides, and it captures the exit code and console text. The tests pin the JSON each verb
 * prints, exit code 2 when a replay cannot be queued, and exit code 1 with usage or lookup text on
 * bad input.
 */
using System.Text.Json;
using BraviNor.Base.Commands;
using BraviNor.Base.Entities;
using BraviNor.Base.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Tests;

public class ReviewTests
{
    [Fact]
    public async Task ReviewListsInspectsClosesAndReplaysPoisons()
    {
        var sandbox = new Sandbox();
        // Two poisons are needed so that list shows both while one is closed and the other
        // replayed.
        var replayed = await PoisonAsync(sandbox, sandbox.AddFeed("echo", "a"));
        var closed = await PoisonAsync(sandbox, sandbox.AddFeed("echo", "b"));

        var list = await ReviewAsync(sandbox, [], "list");
        var inspect = await ReviewAsync(sandbox, [], "inspect", $"execution-{replayed:N}");
        // Options may come in either order: here --reviewer precedes --note, and the replay below
        // reverses them.
        var close = await ReviewAsync(sandbox, [], "close", $"execution-{closed:N}", "--reviewer", "Ops", "--note", "fixed by hand");
        var replay = await ReviewAsync(sandbox, [], "replay", $"execution-{replayed:N}", "--note", "retry", "--reviewer", "Ops");

        Assert.Equal(0, list.Exit);
        // The list output wraps its entries in a "reviews" array, while inspect and close print a
        // single review.
        Assert.Equal(2, JsonDocument.Parse(list.Out).RootElement.GetProperty("reviews").GetArrayLength());
        Assert.Equal(replayed, JsonSerializer.Deserialize<FeedPoisonReview>(inspect.Out, Sandbox.Json).Message.ExecutionId);
        Assert.Equal("Closed", JsonSerializer.Deserialize<FeedPoisonReview>(close.Out, Sandbox.Json).ReviewState);
        Assert.Equal(0, replay.Exit);
        var result = JsonSerializer.Deserialize<FeedPoisonReplayResult>(replay.Out, Sandbox.Json);
        Assert.True(result.Published);
        var message = Assert.Single(sandbox.Messages("echo"));
        Assert.Equal(result.ExecutionId, message.ExecutionId);
        // The replay is published as a new execution whose parent is the poisoned one.
        Assert.Equal(replayed, message.ParentExecutionId);
    }

    [Fact]
    public async Task ReplayWhilePublishingIsDisabledIsNotQueued()
    {
        var sandbox = new Sandbox();
        var execution = await PoisonAsync(sandbox, sandbox.AddFeed("echo", "a"));

        // Publishing is switched off only for this call, so replay has to refuse rather than leave
        // a message queued.
        var replay = await ReviewAsync(sandbox, ["--FeedPublishing:Enabled=false"],
            "replay", $"execution-{execution:N}", "--reviewer", "Ops", "--note", "retry");
        var inspect = await ReviewAsync(sandbox, [], "inspect", $"execution-{execution:N}");

        // Exit code 2 marks the refusal, as distinct from the usage and lookup failures that
        // return 1. The review stays Open afterwards.
        Assert.Equal(2, replay.Exit);
        Assert.Empty(sandbox.Messages("echo"));
        Assert.Equal("Open", JsonSerializer.Deserialize<FeedPoisonReview>(inspect.Out, Sandbox.Json).ReviewState);
    }

    [Theory]
    [InlineData("inspect", "1b4e28ba-2fa1-11d2-883f-0016d3cca427")]
    [InlineData("close", "execution-1b4e28ba2fa111d2883f0016d3cca427", "--reviewer", "Ops", "--reviewer", "Ops")]
    [InlineData("replay", "execution-1b4e28ba2fa111d2883f0016d3cca427", "--reviewer", "Ops", "--note")]
    public async Task BadArgumentsPrintTheUsage(params string[] arguments)
    {
        var review = await ReviewAsync(new Sandbox(), [], arguments);

        Assert.Equal(1, review.Exit);
        Assert.StartsWith("Usage: echo poison review", review.Error);
    }

    [Fact]
    public async Task UnknownPoisonIsALookupError()
    {
        // A well-formed id that matches no poison still exits with 1, but with lookup text instead
        // of the usage.
        var review = await ReviewAsync(new Sandbox(), [], "inspect", $"execution-{Guid.NewGuid():N}");

        Assert.Equal(1, review.Exit);
        Assert.Contains("was not found", review.Error);
    }

    /// <summary>The review verb as the program passes it on, with this sandbox's settings.</summary>
    private static Task<(int Exit, string Out, string Error)> ReviewAsync(Sandbox sandbox, string[] settings, params string[] arguments)
    {
        // The application is created once. The builder callback appends the sandbox settings, with
        // the per-call overrides last, to whatever arguments the command hands it.
        var application = sandbox.Application();
        return Sandbox.CaptureAsync(() => FeedPoisonReviewCommand.RunAsync(
            ["review", .. arguments], () => Sandbox.Echo, args => application.CreateBuilder([.. args, .. sandbox.Args(settings)])));
    }

    /// <summary>Poisons one published execution through the execution store's own steps.</summary>
    private static async Task<Guid> PoisonAsync(Sandbox sandbox, int feed)
    {
        // The host is built only so the store can be resolved; it is never started.
        using var host = sandbox.Application().CreateBuilder(sandbox.Args()).Build();
        var store = host.Services.GetRequiredService<TableFeedExecutionStore>();
        var message = new FeedExecutionMessage
        {
            SchemaVersion = 1, DeploymentScope = "common", JobName = "echo", FeedId = feed,
            ExecutionId = Guid.NewGuid(), ScheduledAtUtc = DateTimeOffset.UtcNow, EnqueuedAtUtc = DateTimeOffset.UtcNow
        };
        // The steps follow the path a real execution takes: prepare and mark the publication,
        // acquire a one-minute claim, then prepare and confirm the poison under that same claim.
        await store.MarkPublishedAsync(await store.TryPreparePublicationAsync(message, default), default);
        var claim = (await store.TryAcquireAsync(message, TimeSpan.FromMinutes(1), default)).Claim;
        // The delivery wraps the serialized message with fixed message and receipt ids, using the
        // same JSON options the tests read with.
        var poison = await store.PreparePoisonAsync("common", "echo",
            new FeedQueueDelivery("message", JsonSerializer.Serialize(message, Sandbox.Json), "receipt"), claim, "failed", default);
        await store.ConfirmPoisonAsync(poison, claim, default);
        return message.ExecutionId;
    }
}
