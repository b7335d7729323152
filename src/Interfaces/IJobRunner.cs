/*
 * Runs a job type for one feed with a timeout; the executionId is passed as a string, not a Guid.
 */
using BraviNor.Base.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace BraviNor.Base.Interfaces;

public interface IJobRunner
{
	Task RunAsync(Feed feed, System.Type jobType, System.TimeSpan timeout, string executionId, CancellationToken cancellationToken);
}
