/*
 * Queue operations a feed worker needs, implemented once per provider. Pop receipts travel
 * separately from the delivery, and ChangeVisibilityAsync returns one, so a caller can carry an
 * updated receipt into later calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

/// <summary>Contract for provider-specific queue receive, repair, deletion, and poison operations.</summary>
public interface IFeedQueueTransport
{
	/// <summary>
	/// The visibility timeout is set at receive time.
	/// </summary>
	Task<FeedQueueDelivery> ReceiveAsync(TimeSpan visibilityTimeout, CancellationToken cancellationToken);

	Task<string> ChangeVisibilityAsync(
		FeedQueueDelivery delivery,
		string popReceipt,
		TimeSpan visibilityTimeout,
		CancellationToken cancellationToken);

	Task DeleteAsync(FeedQueueDelivery delivery, string popReceipt, CancellationToken cancellationToken);

	/// <summary>
	/// Poison sending takes the prepared poison record, not the raw delivery.
	/// </summary>
	Task SendPoisonAsync(FeedPoisonRecord poison, CancellationToken cancellationToken);
}
