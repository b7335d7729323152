/*
 * Operator-facing contract for poisoned items of a job. It lists them as an async stream, inspects
 * one, or closes or replays one, taking a reviewer and a note for close and replay. It takes no
 * scope argument, unlike the store beneath it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeedPoisonReviewService
{
	IAsyncEnumerable<FeedPoisonReview> ListAsync(string jobName, CancellationToken cancellationToken);

	Task<FeedPoisonReview> InspectAsync(string jobName, string poisonId, CancellationToken cancellationToken);

	Task CloseAsync(
		string jobName,
		string poisonId,
		string reviewer,
		string note,
		CancellationToken cancellationToken);

	Task<FeedPoisonReplayResult> ReplayAsync(
		string jobName,
		string poisonId,
		string reviewer,
		string note,
		CancellationToken cancellationToken);
}
