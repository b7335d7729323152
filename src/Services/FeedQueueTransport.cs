using System.Text.Json;
using Azure.Storage.Queues;
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Services;

/// <summary>An Azure Storage work queue and its poison queue.</summary>
internal sealed class FeedQueueTransport : IFeedQueueTransport
{
   private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
   private readonly QueueClient _queue;
   private readonly QueueClient _poisonQueue;

   /// <summary>The single-job host's queues, from FEED_EXECUTION_QUEUE_NAME and FEED_EXECUTION_POISON_QUEUE_NAME.</summary>
   public FeedQueueTransport(QueueServiceClient queues, IConfiguration configuration)
      : this(queues,
         configuration[ConfigurationKeys.FEED_EXECUTION_QUEUE_NAME]
            ?? throw new InvalidOperationException($"{ConfigurationKeys.FEED_EXECUTION_QUEUE_NAME} must be configured."),
         configuration["FEED_EXECUTION_POISON_QUEUE_NAME"]
            ?? throw new InvalidOperationException("FEED_EXECUTION_POISON_QUEUE_NAME must be configured."))
   {
   }

   internal FeedQueueTransport(QueueServiceClient queues, string queueName, string poisonQueueName)
   {
      _queue = queues.GetQueueClient(queueName);
      _poisonQueue = queues.GetQueueClient(poisonQueueName);
   }

   public async Task<FeedQueueDelivery> ReceiveAsync(TimeSpan visibilityTimeout, CancellationToken cancellationToken)
   {
      var message = (await _queue.ReceiveMessageAsync(visibilityTimeout, cancellationToken)).Value;
      return message is null ? null : new FeedQueueDelivery(message.MessageId, message.Body.ToString(), message.PopReceipt);
   }

   public async Task<string> ChangeVisibilityAsync(
      FeedQueueDelivery delivery,
      string popReceipt,
      TimeSpan visibilityTimeout,
      CancellationToken cancellationToken)
   {
      var receipt = await _queue.UpdateMessageAsync(delivery.MessageId, popReceipt,
         visibilityTimeout: visibilityTimeout, cancellationToken: cancellationToken);
      return receipt.Value.PopReceipt;
   }

   public Task DeleteAsync(FeedQueueDelivery delivery, string popReceipt, CancellationToken cancellationToken) =>
      _queue.DeleteMessageAsync(delivery.MessageId, popReceipt, cancellationToken);

   /// <summary>Poison records never expire; an operator removes them through review.</summary>
   public Task SendPoisonAsync(FeedPoisonRecord poison, CancellationToken cancellationToken) =>
      _poisonQueue.SendMessageAsync(JsonSerializer.Serialize(poison, JsonOptions),
         timeToLive: TimeSpan.FromSeconds(-1), cancellationToken: cancellationToken);
}
