/*
 * Hangfire job filter that holds a distributed lock while a job method runs, so runs that share a
 * lock resource do not overlap. OnPerforming builds the resource name, formats the timeout
 * template with the job's arguments, acquires the lock and stores it in the context Items.
 * OnPerformed disposes that lock and drops the job's Queues entry, so OnPerforming must have run
 * first or OnPerformed throws.
 */
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using System.Collections;

namespace BraviNor.Base.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public partial class DisableConcurrentExecutionPerQueueAttribute : JobFilterAttribute, IElectStateFilter, IServerFilter
    {
        private readonly string _queue;
        /// <summary>
        /// Composite format string whose placeholders are filled from the job's arguments, then
        /// parsed as whole hours.
        /// </summary>
        private readonly string _timeoutInHours;

        private Hashtable Queues { get; }

        public DisableConcurrentExecutionPerQueueAttribute(string queue, string timeoutInHours)
        {
            _queue = queue;
            _timeoutInHours = timeoutInHours;

            Queues = new Hashtable();
        }

        public void OnPerforming(PerformingContext filterContext)
        {
            var resource = GetResource(filterContext.BackgroundJob);

            // Example: template "{1}" with job arguments ("feed", 6) formats to "6", giving a
            // six-hour lock timeout; a non-numeric result, zero or a negative value throws before
            // any lock is taken.
            if (!int.TryParse(string.Format(_timeoutInHours, filterContext.BackgroundJob.Job.Args.ToArray()),
                    out int timeoutInHours) || timeoutInHours <= 0)
            {
                throw new ArgumentException("Timeout argument value should be numeric and greater that zero.");
            }

            var timeout = TimeSpan.FromHours(timeoutInHours);

            var distributedLock = filterContext.Connection.AcquireDistributedLock(resource, timeout);

            // Kept under this key so OnPerformed can find and release the same lock.
            filterContext.Items["DistributedLock"] = distributedLock;
        }

        public void OnPerformed(PerformedContext filterContext)
        {
            if (!filterContext.Items.ContainsKey("DistributedLock"))
            {
                throw new InvalidOperationException("Can not release a distributed lock: it was not acquired.");
            }

            ((IDisposable)filterContext.Items["DistributedLock"]).Dispose();
            Queues.Remove(filterContext.BackgroundJob.Id);
        }

        private string GetResource(BackgroundJob backgroundJob)
        {
            var resource = backgroundJob.Job.Type.Name + "." + backgroundJob.Job.Method.Name;
            // Hashtable returns null for a missing key, so a job with no entry locks the plain
            // "Type.Method" resource; an entry "news" on FeedJob.Run would give
            // "FeedJob.Run.news".
            var argumentValue = Queues[backgroundJob.Id];

            if (!string.IsNullOrWhiteSpace(argumentValue?.ToString()))
            {
                resource += $".{argumentValue}";
            }

            return resource;
        }
    }
}
