/*
 * Builds a queue transport for a worker binding from the shared queue service client and that
 * binding's queue and poison queue names.
 */
using Azure.Storage.Queues;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;

namespace BraviNor.Base.Services;

/// <summary>One transport per worker binding of a group.</summary>
internal sealed class FeedQueueTransportFactory(QueueServiceClient queues) : IFeedQueueTransportFactory
{
   /// <summary>
   /// Each call returns a new transport, and the group worker calls this once per enabled binding.
   /// </summary>
   public IFeedQueueTransport Create(FeedWorkerBinding binding) =>
      new FeedQueueTransport(queues, binding.QueueName, binding.PoisonQueueName);
}
