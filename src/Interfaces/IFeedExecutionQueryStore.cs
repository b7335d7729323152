/*
 * Read-only queries over feed executions within a deployment scope and job. They return a page of
 * active executions, whose continuation token fetches the next page, and the detail of one
 * execution by id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeedExecutionQueryStore
{
	Task<FeedExecutionQueryPage> GetActiveExecutionsAsync(
		string deploymentScope,
		string jobName,
		int pageSize,
		string continuationToken,
		CancellationToken cancellationToken);

	Task<FeedExecutionQueryDetail> GetExecutionAsync(
		string deploymentScope,
		string jobName,
		Guid executionId,
		CancellationToken cancellationToken);
}
