/*
 * Builds a queue transport for one worker binding.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces;

public interface IFeedQueueTransportFactory
{
	IFeedQueueTransport Create(FeedWorkerBinding binding);
}
