using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviNor.Base.Entities;

/// <summary>
/// Resolves the dedicated execution queue for each job.
/// </summary>
public sealed class FeedExecutionQueueMap
{
    /// <summary>
    /// Ordinal comparison is enough because every key is already normalized before insertion and
    /// lookup.
    /// </summary>
    private readonly Dictionary<string, string> queues =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the configured job names.
    /// </summary>
    public IReadOnlyCollection<string> JobNames => queues.Keys;

    /// <summary>
    /// Initializes a new instance of the <see cref="FeedExecutionQueueMap"/> class.
    /// </summary>
    /// <param name="queueNames">The execution queue names keyed by job name.</param>
    public FeedExecutionQueueMap(
        IReadOnlyDictionary<string, string> queueNames)
    {
        ArgumentNullException.ThrowIfNull(queueNames);

        foreach (KeyValuePair<string, string> entry in queueNames)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(entry.Key);
            FeedWorkerGroupBuilder.ValidateQueue(entry.Value);

            // Keys are trimmed and lowercased so lookups ignore case and surrounding spaces; two
            // entries that normalize alike make Add throw ArgumentException.
            queues.Add(entry.Key.Trim().ToLowerInvariant(), entry.Value);
        }

        // Keys are unique after normalization, so a count mismatch means two jobs share a queue;
        // names differ by ordinal comparison, so queues differing only in case count as distinct.
        if (queues.Values.Distinct(StringComparer.Ordinal).Count() != queues.Count)
        {
            throw new ArgumentException(
                "Each job must have its own execution queue.",
                nameof(queueNames));
        }
    }

    /// <summary>
    /// Indicates whether the job has a dedicated execution route.
    /// </summary>
    /// <param name="jobName">The job name to check.</param>
    public bool ContainsJob(string jobName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);
        return queues.ContainsKey(jobName.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Gets the dedicated execution queue for the supplied job.
    /// </summary>
    /// <param name="jobName">The job name whose execution queue should be resolved.</param>
    public string GetQueueName(string jobName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);

        string normalizedJobName =
            jobName.Trim().ToLowerInvariant();

        // An unknown job is a configuration error rather than a missing value, so it throws
        // instead of returning null.
        if (!queues.TryGetValue(normalizedJobName, out string? queueName))
        {
            throw new InvalidOperationException(
                $"No execution queue is configured for job '{normalizedJobName}'.");
        }

        return queueName;
    }
}
