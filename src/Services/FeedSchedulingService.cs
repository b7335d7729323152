using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Publishes one execution per feed of a job for a schedule slot, exactly once per slot.</summary>
internal sealed class FeedSchedulingService(
   IFeedsRepository feeds,
   IJobOwnership ownership,
   IFeedExecutionStore executions,
   IFeedExecutionPublisher publisher,
   IConfiguration configuration,
   BaseServiceOptions options,
   TimeProvider clock,
   ILogger<FeedSchedulingService> logger) : IFeedSchedulingService
{
   public async Task<FeedPublicationResult> PublishDueAsync(
      string jobName,
      DateTimeOffset scheduledAtUtc,
      CancellationToken cancellationToken)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(jobName);
      jobName = jobName.Trim().ToLowerInvariant();
      if (!configuration.GetValue<bool>("FeedPublishing:Enabled") || ownership.GetOwner(jobName) != JobOwner.Queue)
      {
         logger.LogInformation("Publishing for {JobName} is disabled or paused; nothing was published.", jobName);
         return new FeedPublicationResult(jobName, [], WasSkipped: true);
      }
      var scope = FeedExecutionIdentity.Scope(options);
      var published = new List<Guid>();

      // Publications whose publisher stopped between prepare and send go out first.
      await foreach (var message in executions.GetRecoverablePublicationsAsync(scope, jobName, cancellationToken))
      {
         await PublishAsync(message, published, cancellationToken);
      }

      // Seconds and below are dropped, so every run within one minute names the same slot.
      var utc = scheduledAtUtc.ToUniversalTime();
      var slot = new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, TimeSpan.Zero);
      foreach (var feed in await feeds.GetFeedsToUpdate(jobName))
      {
         await PublishAsync(new FeedExecutionMessage
         {
            SchemaVersion = FeedExecutionMessage.CurrentSchemaVersion,
            DeploymentScope = scope,
            JobName = jobName,
            FeedId = feed.Id,
            ExecutionId = ExecutionId(scope, jobName, feed.Id, slot),
            ScheduledAtUtc = slot,
            EnqueuedAtUtc = clock.GetUtcNow()
         }, published, cancellationToken);
      }
      logger.LogInformation("Published {Count} executions for {JobName}.", published.Count, jobName);
      return new FeedPublicationResult(jobName, published);
   }

   /// <summary>
   /// A feed whose slot is still taken by earlier work gets no claim and is left out.
   /// </summary>
   private async Task PublishAsync(FeedExecutionMessage message, List<Guid> published, CancellationToken cancellationToken)
   {
      var claim = await executions.TryPreparePublicationAsync(message, cancellationToken);
      if (claim is null) return;
      await publisher.PublishAsync(claim.Message, cancellationToken);
      await executions.MarkPublishedAsync(claim, cancellationToken);
      published.Add(claim.Message.ExecutionId);
   }

   private static Guid ExecutionId(string scope, string jobName, int feedId, DateTimeOffset slot)
   {
      var key = JsonSerializer.Serialize(new object[] { scope, jobName, feedId, slot.ToString("O") });
      return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));
   }
}
