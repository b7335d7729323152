/*
 * Storage-side counterpart of the poison review service, keyed additionally by scope. Because it
 * is internal, only this assembly can use it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

internal interface IFeedPoisonReviewStore
{
	IAsyncEnumerable<FeedPoisonReview> ListPoisonAsync(
		string scope,
		string jobName,
		CancellationToken cancellationToken);

	Task<FeedPoisonReview> InspectPoisonAsync(
		string scope,
		string jobName,
		string poisonId,
		CancellationToken cancellationToken);

	Task ClosePoisonAsync(
		string scope,
		string jobName,
		string poisonId,
		string reviewer,
		string note,
		CancellationToken cancellationToken);

	/// <summary>
	/// Replay here only prepares, returning a FeedReplayPreparation, while the service's
	/// ReplayAsync returns a FeedPoisonReplayResult.
	/// </summary>
	Task<FeedReplayPreparation> PrepareReplayAsync(
		string scope,
		string jobName,
		string poisonId,
		string reviewer,
		string note,
		CancellationToken cancellationToken);
}
