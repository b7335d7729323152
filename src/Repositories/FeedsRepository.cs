using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BraviNor.Base.Repositories;

/// <summary>Feed queries and updates over the feeds context.</summary>
internal sealed class FeedsRepository(IFeedsContext context) : IFeedsRepository
{
	public DatabaseFacade Database => context.Database;

	/// <summary>
	/// Update adds an entity without a key and marks one with a key as modified.
	/// </summary>
	public EntityEntry<TEntity> AddOrUpdate<TEntity>(TEntity entity) where TEntity : class => context.Update(entity);

	public EntityEntry<TEntity> Remove<TEntity>(TEntity entity) where TEntity : class => context.Remove(entity);

	public Task<int> SaveChangesAsync(CancellationToken cancellationToken) => context.SaveChangesAsync(cancellationToken);

	public Task<Feed> GetFeed(string apiName, string arguments) =>
		context.Feeds.FirstOrDefaultAsync(feed => feed.ApiName == apiName && feed.Arguments == arguments);

	public Task<List<Feed>> GetRecentFeeds(DateTime lastUsedAfter) =>
		context.Feeds.Where(feed => feed.LastUsed > lastUsedAfter).ToListAsync();

	public Task<List<Feed>> GetFeedsToUpdate(string apiName) =>
		OfJob(apiName).OrderBy(feed => feed.Id).ToListAsync();

	public async Task UpdateLastFetched(int id, CancellationToken cancellationToken)
	{
		var feed = await context.Feeds.FindAsync([id], cancellationToken)
			?? throw new InvalidOperationException($"Feed {id} was not found.");
		feed.LastFetched = DateTime.UtcNow;
		await context.SaveChangesAsync(cancellationToken);
	}

	public Task<List<Feed>> GetPendingInitialImportsAsync(string jobName, int batchSize, CancellationToken cancellationToken) =>
		OfJob(jobName)
			.Where(feed => feed.InitialImportExecutionId != null && feed.InitialImportRequestedAtUtc != null &&
				feed.InitialImportPublishedAtUtc == null)
			.OrderBy(feed => feed.Id)
			.Take(batchSize)
			.ToListAsync(cancellationToken);

	public async Task<bool> MarkInitialImportPublishedAsync(
		int feedId,
		Guid executionId,
		DateTimeOffset publishedAtUtc,
		CancellationToken cancellationToken)
	{
		var feed = await context.Feeds.FindAsync([feedId], cancellationToken);
		// A request that was replaced, or already acknowledged, stays as it is.
		if (feed?.InitialImportExecutionId != executionId || feed.InitialImportPublishedAtUtc is not null)
		{
			return false;
		}
		feed.InitialImportPublishedAtUtc = publishedAtUtc;
		await context.SaveChangesAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Job names are lower-case; feeds may store them with other casing or surrounding spaces.
	/// </summary>
	private IQueryable<Feed> OfJob(string jobName)
	{
		var name = jobName.Trim().ToLowerInvariant();
		return context.Feeds.Where(feed => feed.ApiName.Trim().ToLower() == name);
	}
}
