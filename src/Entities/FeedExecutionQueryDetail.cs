using System;

namespace BraviNor.Base.Entities;

/// <summary>
/// Represents a single feed execution plus the time of the query that observed it.
/// </summary>
/// <param name="Execution">The matching execution.</param>
/// <param name="ObservedAtUtc">The UTC time at which the execution was observed.</param>
/// <param name="ServerNowUtc">The UTC clock reading supplied for the query.</param>
public sealed record FeedExecutionQueryDetail(
    FeedExecutionObservation Execution,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset ServerNowUtc);
