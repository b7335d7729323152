/*
 * Checks the feed repository against a sandbox database. It covers which feeds a job name selects,
 * how pending initial imports are paged, and how an import acknowledgement is tied to the
 * execution that requested it. The last test runs the background host end to end and polls the
 * database until the acknowledgement is written.
 */
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Tests;

public class RepositoryTests
{
    [Fact]
    public async Task FeedsOfAJobAndPendingInitialImportsIgnoreNameCase()
    {
        var sandbox = new Sandbox();
        // The padded, mixed-case name " Echo " is still expected among the echo feeds, so the
        // match must accept both a different case and the surrounding spaces.
        var echo = sandbox.AddFeed(" Echo ", "a");
        // Only these three feeds carry an initial-import execution id, which is what makes them
        // pending. They are added in order, so their ids ascend.
        var pending = new[] { sandbox.AddFeed("echo", "b", Guid.NewGuid()), sandbox.AddFeed("ECHO", "c", Guid.NewGuid()), sandbox.AddFeed("echo", "d", Guid.NewGuid()) };
        sandbox.AddFeed("other", "e", Guid.NewGuid());
        using var context = sandbox.Context();
        var repository = new FeedsRepository(context);

        // The expected order is by id: the plain feed first, then the three pending ones. The
        // "other" feed is left out.
        Assert.Equal([echo, .. pending], (await repository.GetFeedsToUpdate("echo")).Select(feed => feed.Id));
        // With a limit of 2, the two pending feeds with the lowest ids come back, and the third
        // waits for a later page.
        Assert.Equal(pending[..2], (await repository.GetPendingInitialImportsAsync("echo", 2, default)).Select(feed => feed.Id));
    }

    [Fact]
    public async Task InitialImportIsAcknowledgedOnlyForItsPendingExecution()
    {
        var sandbox = new Sandbox();
        var execution = Guid.NewGuid();
        var feed = sandbox.AddFeed("echo", "a", execution);
        using var context = sandbox.Context();
        var repository = new FeedsRepository(context);

        // A different execution id must not acknowledge the import. The requested id does, and
        // repeating it returns false because the import is no longer pending.
        Assert.False(await repository.MarkInitialImportPublishedAsync(feed, Guid.NewGuid(), DateTimeOffset.UtcNow, default));
        Assert.True(await repository.MarkInitialImportPublishedAsync(feed, execution, DateTimeOffset.UtcNow, default));
        Assert.False(await repository.MarkInitialImportPublishedAsync(feed, execution, DateTimeOffset.UtcNow, default));
        Assert.Empty(await repository.GetPendingInitialImportsAsync("echo", 10, default));
    }

    [Fact]
    public async Task BackgroundHostPublishesAndAcknowledgesPendingInitialImports()
    {
        var sandbox = new Sandbox();
        var execution = Guid.NewGuid();
        var feed = sandbox.AddFeed("echo", "a", execution);
        bool Acknowledged()
        {
            using var context = sandbox.Context();
            return context.Feed.AsNoTracking().Single(row => row.Id == feed).InitialImportPublishedAtUtc is not null;
        }

        // The stopper polls Acknowledged every 200 ms and stops the host once it holds. The queue
        // worker is switched off, so only publishing runs.
        await sandbox.Application(dependencies: Sandbox.StopWhen(() => Task.FromResult(Acknowledged())))
            .RunWorkerAsync(sandbox.Args("--FeedWorker:Enabled=false"));

        Assert.True(Acknowledged());
        // The published message carries the execution id the feed requested. Its table state stays
        // Pending because no worker consumed it.
        Assert.Equal(execution, Assert.Single(sandbox.Messages("echo")).ExecutionId);
        Assert.Equal("Pending", sandbox.State(execution));
    }
}
