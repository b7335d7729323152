/*
 * Contract for reporting a poisoned item, identified by scope, job name and poison id, with a
 * reason.
 */
namespace BraviNor.Base.Interfaces;

public interface IFeedFailureNotifier
{
	System.Threading.Tasks.Task NotifyAsync(
		string scope,
		string jobName,
		string poisonId,
		string reason,
		System.Threading.CancellationToken cancellationToken);
}
