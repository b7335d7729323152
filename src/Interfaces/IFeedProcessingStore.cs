using System;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

/// <summary>Contract for durable coordination of feed processing attempts.</summary>
public interface IFeedProcessingStore
{
	/// <summary>
	/// The decision says whether this worker now holds the lease or why it does not.
	/// </summary>
	Task<FeedProcessingDecision> TryAcquireAsync(
		FeedExecutionMessage message,
		TimeSpan leaseDuration,
		CancellationToken cancellationToken);

	/// <summary>
	/// False means the lease could not be extended and the claim should not be used further.
	/// </summary>
	Task<bool> RenewAsync(FeedProcessingClaim claim, TimeSpan leaseDuration, CancellationToken cancellationToken);

	Task CompleteAsync(FeedProcessingClaim claim, CancellationToken cancellationToken);

	/// <summary>Records a processing failure and returns a delay before the next attempt, unless it exhausts the budget.</summary>
	Task<TimeSpan?> RecordFailureAsync(
		FeedProcessingClaim claim,
		string reason,
		FeedWorkerOptions options,
		CancellationToken cancellationToken);

	/// <summary>
	/// Poisoning runs in steps: prepare, send to the poison queue, confirm, then mark notified, so
	/// a crash between steps can be resumed.
	/// </summary>
	Task<FeedPoisonRecord> PreparePoisonAsync(
		string scope,
		string jobName,
		FeedQueueDelivery delivery,
		FeedProcessingClaim claim,
		string reason,
		CancellationToken cancellationToken);

	/// <summary>
	/// Confirm after the poison send succeeds, using the same claim that prepared it.
	/// </summary>
	Task ConfirmPoisonAsync(
		FeedPoisonRecord poison,
		FeedProcessingClaim claim,
		CancellationToken cancellationToken);

	/// <summary>
	/// Recorded separately so a notification failure does not undo the poison.
	/// </summary>
	Task MarkPoisonNotifiedAsync(FeedPoisonRecord poison, CancellationToken cancellationToken);
}
