/*
 * Repository over Feed entities. It adds lookup by API name and arguments, queries for recently
 * used feeds and feeds to update, last-fetched updates, and a batch read and mark pair for initial
 * imports. Database exposes EF Core's DatabaseFacade, which gives callers transactions and raw SQL
 * on the same context. MarkInitialImportPublishedAsync reports its outcome as a bool, which
 * callers should check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using BraviNor.Base.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BraviNor.Base.Interfaces;

public interface IFeedsRepository : IRepository
{
	DatabaseFacade Database { get; }

	Task<Feed> GetFeed(string apiName, string arguments);

	/// <summary>
	/// Returns feeds used after the given time.
	/// </summary>
	Task<List<Feed>> GetRecentFeeds(DateTime lastUsedAfter);

	Task<List<Feed>> GetFeedsToUpdate(string apiName);

	Task UpdateLastFetched(int id, CancellationToken cancellationToken);

	Task<List<Feed>> GetPendingInitialImportsAsync(string jobName, int batchSize, CancellationToken cancellationToken);

	Task<bool> MarkInitialImportPublishedAsync(
		int feedId,
		Guid executionId,
		DateTimeOffset publishedAtUtc,
		CancellationToken cancellationToken);
}
