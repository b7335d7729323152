using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviNor.Base.Entities;

/// <summary>
/// Describes a recurring feed job and its configuration.
/// </summary>
public sealed record FeedJobDefinition(
    string Name,
    string DisplayName,
    string CronUtc,
    string[] ConfigurationSelectors,
    string[] LocalConfigurationKeys,
    string? WorkerGroup = null,
    bool AllowParallelExecutions = false,
    bool RequiresBlobStorage = false,
    string[]? OptionalConfigurationKeys = null)
{
    /// <summary>
    /// Gets the worker group responsible for this job.
    /// </summary>
    public string ResolvedWorkerGroup => WorkerGroup ?? Name;

    /// <summary>
    /// Gets every local configuration key that belongs to this recurring job.
    /// </summary>
    public IEnumerable<string> AllLocalConfigurationKeys =>
        LocalConfigurationKeys
            .Concat(OptionalConfigurationKeys ?? Array.Empty<string>());
}
