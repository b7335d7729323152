/*
 * Validates feed job definitions, groups them into worker definitions and projects both into an
 * anonymous manifest object. Build checks job and group names and shared-group settings. It groups
 * jobs by ResolvedWorkerGroup, and a group with no entry in workerSettings uses a new
 * FeedWorkerSettings(). CreateManifest takes jobs and workers as given and lists each worker's
 * jobs by name.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Builds a deterministic shared-group/default topology and the generated worker manifest.
/// </summary>
public static class FeedWorkerCatalog
{
    public static IReadOnlyList<FeedWorkerDefinition> Build(
        IReadOnlyList<FeedJobDefinition> jobs,
        IReadOnlyDictionary<string, FeedWorkerSettings> workerSettings)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(workerSettings);
        // Duplicates are found by count: three jobs using two distinct names give 2 != 3 and
        // throw.
        if (jobs.Select(job => job.Name).Distinct().Count() != jobs.Count ||
            jobs.Any(job => !IsValidName(job.Name) || !IsValidName(job.ResolvedWorkerGroup)))
            throw new InvalidOperationException("Job and worker names must be valid and job names unique.");
        // Every explicit WorkerGroup needs settings and may not equal the name of a job that has
        // no WorkerGroup.
        foreach (var job in jobs.Where(job => job.WorkerGroup is not null))
        {
            if (!workerSettings.ContainsKey(job.WorkerGroup!))
                throw new InvalidOperationException($"Worker settings are missing for group '{job.WorkerGroup}'");
            if (jobs.Any(other => other.WorkerGroup is null && other.Name == job.WorkerGroup))
                throw new InvalidOperationException("A shared group cannot reuse a dedicated job's worker name.");
        }

        // GroupBy keeps keys in first-seen order and jobs in input order, so the output follows
        // the input order.
        return jobs.GroupBy(job => job.ResolvedWorkerGroup).Select(group =>
        {
            var settings = workerSettings.GetValueOrDefault(group.Key) ?? new FeedWorkerSettings();
            // MinReplicas must be exactly 0, MaxReplicas 1 to 10, QueueTarget at least 1, Cpu
            // finite within 0.25 to 4, and Memory non-blank. A default FeedWorkerSettings must
            // meet these rules too, or any group without an entry throws here.
            if (settings.MinReplicas is not 0 || settings.MaxReplicas is < 1 or > 10 ||
                settings.QueueTarget < 1 || !double.IsFinite(settings.Cpu) || settings.Cpu is < 0.25 or > 4 ||
                string.IsNullOrWhiteSpace(settings.Memory))
                throw new InvalidOperationException($"Invalid worker settings for {group.Key}.");
            return new FeedWorkerDefinition(group.Key, settings.Cpu, settings.Memory, settings.MinReplicas,
                settings.MaxReplicas, settings.QueueTarget, group.ToArray());
        }).ToArray();
    }

    public static object CreateManifest(IReadOnlyList<FeedJobDefinition> jobs, IReadOnlyList<FeedWorkerDefinition> workers)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(workers);
        // The manifest's property names come from the anonymous types, and Version is fixed at 1.
        return new
        {
            Version = 1,
            Jobs = jobs.Select(job => new
            {
                job.Name,
                job.DisplayName,
                job.CronUtc,
                Worker = job.ResolvedWorkerGroup,
                job.AllowParallelExecutions,
                job.RequiresBlobStorage
            }).ToArray(),
            Workers = workers.Select(worker => new
            {
                worker.Name,
                worker.Cpu,
                worker.Memory,
                worker.MinReplicas,
                worker.MaxReplicas,
                worker.QueueTarget,
                Jobs = worker.Jobs.Select(job => job.Name).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// A valid name has 1 to 20 lowercase ASCII letters, digits or hyphens, with no leading,
    /// trailing or doubled hyphen. For example, "feed-a1" passes, while "-feed", "feed--a" and
    /// "Feed" fail.
    /// </summary>
    private static bool IsValidName(string? name) => name is not null && name.Length is >= 1 and <= 20 &&
        name[0] != '-' && name[^1] != '-' && !name.Contains("--", StringComparison.Ordinal) &&
        name.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
