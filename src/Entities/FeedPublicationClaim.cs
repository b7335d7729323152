namespace BraviNor.Base.Entities;

/// <summary>
/// A durable right to publish one execution key.
/// </summary>
public sealed record FeedPublicationClaim(FeedExecutionMessage Message, Guid PublicationToken);
