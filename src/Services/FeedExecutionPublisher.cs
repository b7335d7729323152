/*
 * Validates a feed execution message, picks an Azure Storage queue for its job, sends the message
 * there as JSON, and then records telemetry and logs the queue message ID. How a queue is chosen
 * is fixed once in the constructor. With a queue map, each job name resolves to its own queue on
 * every call. Without one, a single configured queue serves every job. Invalid messages are
 * rejected with ArgumentException before anything is sent.
 */
using System.Text.Json;
using Azure;
using Azure.Storage.Queues;
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Publishes execution messages to the configured Azure Storage queue.</summary>
internal sealed class FeedExecutionPublisher : IFeedExecutionPublisher
{
   /// <summary>
   /// Web defaults write camelCase property names.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

   private readonly Func<string, QueueClient> _getQueue;
   private readonly ILogger<FeedExecutionPublisher> _logger;

   /// <summary>Resolves one queue from configuration, or one supported per-job queue from the validated map.</summary>
   public FeedExecutionPublisher(
      QueueServiceClient queueServiceClient,
      IConfiguration configuration,
      ILogger<FeedExecutionPublisher> logger,
      FeedExecutionQueueMap? queueMap = null)
   {
      if (queueMap is not null)
      {
         // The queue name is looked up on each publish, so a job name's queue is resolved per
         // message rather than cached.
         _getQueue = jobName => queueServiceClient.GetQueueClient(queueMap.GetQueueName(jobName));
      }
      else
      {
         // Without a map, a missing queue name fails construction rather than the first publish.
         string queueName = configuration[ConfigurationKeys.FEED_EXECUTION_QUEUE_NAME]
            ?? throw new InvalidOperationException($"{ConfigurationKeys.FEED_EXECUTION_QUEUE_NAME} must be configured.");
         QueueClient queue = queueServiceClient.GetQueueClient(queueName);
         // The one QueueClient is captured once and returned for any job name.
         _getQueue = _ => queue;
      }
      _logger = logger;
   }

   /// <inheritdoc />
   public async Task PublishAsync(FeedExecutionMessage message, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(message);
      ArgumentException.ThrowIfNullOrWhiteSpace(message.DeploymentScope);
      ArgumentException.ThrowIfNullOrWhiteSpace(message.JobName);
      // Only the current schema version is accepted, so consumers receive just the shape they
      // expect.
      if (message.SchemaVersion != FeedExecutionMessage.CurrentSchemaVersion) throw new ArgumentException("Unsupported message schema version.", nameof(message));
      // A FeedId of zero or less, or an empty ExecutionId, is rejected.
      if (message.FeedId <= 0 || message.ExecutionId == Guid.Empty) throw new ArgumentException("FeedId and ExecutionId must be valid.", nameof(message));
      // Both timestamps must be set and carry a zero offset. For example, 12:00+02:00 is rejected
      // even though it is the same instant as 10:00Z.
      if (message.ScheduledAtUtc == default || message.EnqueuedAtUtc == default ||
          message.ScheduledAtUtc.Offset != TimeSpan.Zero || message.EnqueuedAtUtc.Offset != TimeSpan.Zero)
      {
         throw new ArgumentException("Message timestamps must be populated and use UTC.", nameof(message));
      }
      cancellationToken.ThrowIfCancellationRequested();
      // The scope attaches the message identity to every log written below, including the success
      // log.
      using var scope = _logger.BeginScope(new Dictionary<string, object?>
      {
         ["DeploymentScope"] = message.DeploymentScope,
         ["JobName"] = message.JobName,
         ["FeedId"] = message.FeedId,
         ["ExecutionId"] = message.ExecutionId
      });
      QueueClient queue = _getQueue(message.JobName);
      string body = JsonSerializer.Serialize(message, JsonOptions);
      // A zero visibility timeout makes the message readable at once, and a time-to-live of -1
      // seconds keeps it from expiring.
      var receipt = await queue.SendMessageAsync(
         body,
         visibilityTimeout: TimeSpan.Zero,
         timeToLive: TimeSpan.FromSeconds(-1),
         cancellationToken: cancellationToken);
      // Telemetry is recorded only after the send returns; a failed send throws before this line.
      FeedTelemetry.Record(message.DeploymentScope, message.JobName, "published");
      _logger.LogInformation("Published feed execution to {QueueName}. Queue message ID: {QueueMessageId}.",
         queue.Name, receipt.Value.MessageId);
   }
}
