using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BraviNor.Base.Tests;

public class PublisherTests
{
    [Fact]
    public async Task PublisherPutsOneMessagePerFeedOncePerSlot()
    {
        var sandbox = new Sandbox();
        var feeds = new[] { sandbox.AddFeed("echo", "a"), sandbox.AddFeed(" Echo ", "b") };
        sandbox.AddFeed("other", "c");

        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        var first = sandbox.Messages("echo");
        await sandbox.Application().RunPublisherAsync(sandbox.Args());

        Assert.Equal(feeds, first.Select(message => message.FeedId).Order());
        Assert.All(first, message => Assert.Equal("Pending", sandbox.State(message.ExecutionId)));
        Assert.Equal(first.Select(message => message.ExecutionId), sandbox.Messages("echo").Select(message => message.ExecutionId));
        Assert.Empty(sandbox.Messages("other"));
    }

    [Fact]
    public async Task ExecutionQueriesPageThroughActiveExecutionsAndFindOneById()
    {
        var sandbox = new Sandbox();
        var feeds = new[] { sandbox.AddFeed("echo", "a"), sandbox.AddFeed("echo", "b"), sandbox.AddFeed("echo", "c") };
        await sandbox.Application().RunPublisherAsync(sandbox.Args());
        using var host = sandbox.Application().CreateBuilder(sandbox.Args()).Build();
        var store = host.Services.GetRequiredService<IFeedExecutionQueryStore>();

        var seen = new List<FeedExecutionObservation>();
        string? token = null;
        do
        {
            var page = await store.GetActiveExecutionsAsync("common", "echo", 1, token, CancellationToken.None);
            Assert.True(page.Items.Count <= 1);
            seen.AddRange(page.Items);
            token = page.ContinuationToken;
        }
        while (token is not null);
        var one = await store.GetExecutionAsync("common", "echo", seen[1].ExecutionId, CancellationToken.None);

        Assert.Equal(feeds, seen.Select(execution => execution.FeedId).Order());
        Assert.Equal(seen[1].FeedId, one.Execution.FeedId);
        Assert.Null(await store.GetExecutionAsync("common", "echo", Guid.NewGuid(), CancellationToken.None));
    }

    [Theory]
    [InlineData("--FeedPublishing:Enabled=false")]
    [InlineData("--FeedOwnership:echo=Paused")]
    public async Task DisabledOrPausedJobIsSkipped(string setting)
    {
        var sandbox = new Sandbox();
        sandbox.AddFeed("echo", "a");
        using var host = sandbox.Application().CreateBuilder(sandbox.Args(setting)).Build();
        await using var scope = host.Services.CreateAsyncScope();

        var result = await scope.ServiceProvider.GetRequiredService<IFeedSchedulingService>()
            .PublishDueAsync("echo", DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.True(result.WasSkipped);
        Assert.Empty(sandbox.Messages("echo"));
    }

    [Fact]
    public async Task PublicationLeftInPublishingIsRepublishedAfterItsLease()
    {
        var sandbox = new Sandbox();
        var feed = sandbox.AddFeed("echo", "a");
        var clock = new ManualClock();
        using var host = sandbox.Application(dependencies: services => services.AddSingleton<TimeProvider>(clock))
            .CreateBuilder(sandbox.Args()).Build();
        var store = host.Services.GetRequiredService<TableFeedExecutionStore>();
        var stranded = new FeedExecutionMessage
        {
            SchemaVersion = 1, DeploymentScope = "common", JobName = "echo", FeedId = feed,
            ExecutionId = Guid.NewGuid(), ScheduledAtUtc = clock.Now, EnqueuedAtUtc = clock.Now
        };
        Assert.NotNull(await store.TryPreparePublicationAsync(stranded, CancellationToken.None));
        clock.Now += TimeSpan.FromMinutes(6);
        await using var scope = host.Services.CreateAsyncScope();

        var result = await scope.ServiceProvider.GetRequiredService<IFeedSchedulingService>()
            .PublishDueAsync("echo", clock.Now, CancellationToken.None);

        Assert.Equal([stranded.ExecutionId], result.PublishedExecutionIds);
        Assert.Equal(stranded.ExecutionId, Assert.Single(sandbox.Messages("echo")).ExecutionId);
        Assert.Equal("Pending", sandbox.State(stranded.ExecutionId));
    }
}
