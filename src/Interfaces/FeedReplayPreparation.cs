/*
 * Immutable record pairing an optional execution id with a publication claim and status text.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

internal sealed record FeedReplayPreparation(Guid? ExecutionId, FeedPublicationClaim Claim, string Status);
