/*
 * Looks up one execution's status, keyed by deployment scope, job name and execution id together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeedExecutionStatusStore
{
	Task<FeedExecutionStatus> GetExecutionStatusAsync(
		string deploymentScope,
		string jobName,
		Guid executionId,
		CancellationToken cancellationToken);
}
