namespace BraviNor.Base.Entities;

/// <summary>
/// Review metadata for an exhausted feed message.
/// </summary>
public sealed record FeedPoisonReview(
    string PoisonId,
    FeedExecutionMessage Message,
    int Attempt,
    string Reason,
    DateTimeOffset CreatedAtUtc,
    bool TransferConfirmed,
    bool NotificationSent,
    string ReviewState,
    string ReviewedBy,
    string ReviewNote,
    DateTimeOffset? ReviewedAtUtc,
    Guid? ReplayExecutionId,
    string ReplayState,
    Guid? NewerCompletedExecutionId);
