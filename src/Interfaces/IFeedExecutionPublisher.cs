/*
 * Contract for publishing one FeedExecutionMessage, cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeedExecutionPublisher
{
	Task PublishAsync(FeedExecutionMessage message, CancellationToken cancellationToken);
}
