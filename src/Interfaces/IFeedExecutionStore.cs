using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

/// <summary>Durable execution and publication state used when a worker may send after an unknown ledger write.</summary>
public interface IFeedExecutionStore
{
	/// <summary>
	/// The claim taken here is later passed to MarkPublishedAsync, so a send after an unknown write
	/// can be finished later.
	/// </summary>
	Task<FeedPublicationClaim> TryPreparePublicationAsync(FeedExecutionMessage candidate, CancellationToken cancellationToken);

	/// <summary>
	/// Returns prepared messages never marked published, so they can be sent again.
	/// </summary>
	IAsyncEnumerable<FeedExecutionMessage> GetRecoverablePublicationsAsync(
		string deploymentScope,
		string jobName,
		CancellationToken cancellationToken);

	Task MarkPublishedAsync(FeedPublicationClaim claim, CancellationToken cancellationToken);
}
