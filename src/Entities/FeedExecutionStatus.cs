using System;

namespace BraviNor.Base.Entities;

/// <summary>
/// Represents the state of a feed execution.
/// </summary>
/// <param name="DeploymentScope">The deployment scope of the execution.</param>
/// <param name="JobName">The job name of the execution.</param>
/// <param name="FeedId">The feed identifier.</param>
/// <param name="ExecutionId">The execution identifier.</param>
/// <param name="State">The lifecycle state of the execution.</param>
/// <param name="Attempt">The current attempt number.</param>
/// <param name="CreatedAtUtc">The creation time.</param>
/// <param name="UpdatedAtUtc">The time of the last state transition.</param>
/// <param name="NextAttemptUtc">The next time a retrying execution becomes eligible.</param>
public sealed record FeedExecutionStatus(
    string DeploymentScope,
    string JobName,
    int FeedId,
    Guid ExecutionId,
    string State,
    int Attempt,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? NextAttemptUtc);
