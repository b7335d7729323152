namespace BraviNor.Base.Entities;

/// <summary>
/// The result of explicitly replaying a reviewed failed message.
/// </summary>
public sealed record FeedPoisonReplayResult(
    Guid? ExecutionId,
    bool Published,
    string Status);
