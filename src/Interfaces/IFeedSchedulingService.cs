using System;
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

/// <summary>Publishes due schedule slots and deterministic first-import executions.</summary>
public interface IFeedSchedulingService
{
	/// <summary>
	/// The same job and slot time give the same executions, so republishing a slot does not create
	/// new ones.
	/// </summary>
	Task<FeedPublicationResult> PublishDueAsync(
		string jobName,
		DateTimeOffset scheduledAtUtc,
		CancellationToken cancellationToken);
}
