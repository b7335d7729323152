/*
 * Immutable records exchanged by the feed worker: a job definition, a processing claim, a
 * processing decision, a raw queue delivery and a poison record.
 */
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Entities;

public sealed record FeedWorkerJob(string JobName, Type JobType, TimeSpan Timeout)
{
    public bool AllowParallelExecutions { get; init; }
}

public sealed record FeedProcessingClaim(FeedExecutionMessage Message, Guid ProcessingToken, int Attempt,
    bool Quarantining)
{
    /// <summary>
    /// Stays "processing-lock" unless an initializer sets another row key.
    /// </summary>
    public string LockRowKey { get; init; } = "processing-lock";
}

/// <summary>
/// Claim is optional and defaults to null.
/// </summary>
public sealed record FeedProcessingDecision(FeedExecutionDisposition Disposition, int Attempt, Guid? ExecutionId,
    DateTimeOffset? LeaseUntilUtc, FeedProcessingClaim? Claim = null);

public sealed record FeedQueueDelivery(string MessageId, string Body, string PopReceipt);

public sealed record FeedPoisonRecord(string PoisonId, string PartitionKey, string RowKey,
    FeedExecutionMessage Message, int Attempt, string Reason, bool Sent, bool Notified);
