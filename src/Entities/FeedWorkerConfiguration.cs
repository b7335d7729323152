/*
 * Describes worker settings: resources, replica range and queue target, bindings of a job to a
 * work and poison queue, and a validated group of bindings. A group rejects a blank name, no jobs,
 * repeated job names, or any queue name used twice.
 */
namespace BraviNor.Base.Entities
{
    public sealed record FeedWorkerDefinition(
        string Name,
        double Cpu,
        string Memory,
        int MinReplicas,
        int MaxReplicas,
        int QueueTarget,
        IReadOnlyList<FeedJobDefinition> Jobs);

    public sealed record FeedWorkerBinding(FeedWorkerJob Job, string QueueName, string PoisonQueueName, bool Enabled = true);

    public sealed class FeedWorkerGroup
    {
        public string Name { get; }
        public IReadOnlyList<FeedWorkerBinding> Jobs { get; }

        internal FeedWorkerGroup(string name, IEnumerable<FeedWorkerBinding> jobs)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            Name = name;
            // Materialised once so every check and Jobs use the same array.
            var boundJobs = jobs.ToArray();
            if (boundJobs.Length == 0)
            {
                throw new ArgumentException("A worker group needs at least one job.");
            }

            // Job names compare case-sensitively, so "Sync" and "sync" both pass.
            if (boundJobs.Select(x => x.Job.JobName).Distinct().Count() != boundJobs.Length)
            {
                throw new ArgumentException("Job names must be unique within a worker group.");
            }

            var queueNames = boundJobs
                .SelectMany(x => new[] { x.QueueName, x.PoisonQueueName })
                .ToArray();
            // Example: job A uses a and a-poison and job B uses b and a, so "a" repeats and the
            // group is rejected.
            if (queueNames.Distinct().Count() != queueNames.Length)
            {
                throw new ArgumentException("Work and poison queues must be distinct for every job.");
            }

            // Read-only wrapper keeps callers from changing the validated bindings.
            Jobs = Array.AsReadOnly(boundJobs);
        }
    }
}
