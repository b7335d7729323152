/*
 * Feeder host contract covering server status, running a feed request, starting a named job, and
 * querying an execution's status by job name and Guid. Its GetFeed returns no value, unlike
 * IFeeder.GetFeed.
 */
using System.Threading;
using System.Threading.Tasks;

using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeederService
{
	public Task<object> GetServerStatus();

	public Task GetFeed(FeedRequest feedRequest, CancellationToken cancellationToken);

	Task<FeedPublicationResult> StartJobAsync(string name, CancellationToken cancellationToken);

	Task<FeedExecutionStatus> GetExecutionStatusAsync(
		string name,
		System.Guid executionId,
		CancellationToken cancellationToken);
}
