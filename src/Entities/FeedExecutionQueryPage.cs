using System;
using System.Collections.Generic;

namespace BraviNor.Base.Entities;

/// <summary>
/// Represents one page of feed executions together with the time of the query.
/// </summary>
/// <param name="Items">The executions retrieved in this page.</param>
/// <param name="ContinuationToken">The opaque token for the next page, or <see langword="null"/> when no executions remain.</param>
/// <param name="ObservedAtUtc">The UTC time at which this page was observed.</param>
/// <param name="ServerNowUtc">The UTC clock reading supplied to the query.</param>
public sealed record FeedExecutionQueryPage(
    IReadOnlyList<FeedExecutionObservation> Items,
    string? ContinuationToken,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset ServerNowUtc)
{
    /// <summary>
    /// Gets whether another query can retrieve subsequent executions.
    /// </summary>
    public bool HasMore => ContinuationToken is not null;
}
