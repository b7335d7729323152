/*
 * Moves one feed's pending initial import onto the execution queue and then records it as
 * published on the feed. It builds a message from the registration and claims publication through
 * the execution store. It sends only when a claim is returned, then marks the claim published. The
 * stored execution status decides whether the feed may be acknowledged. The result is true only
 * when the feeds repository accepts that acknowledgement. Not-ready cases return false. Mismatched
 * or malformed records throw.
 */
using System.Diagnostics;
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Publishes one pending initial import through the existing execution and publication acknowledgements.</summary>
internal sealed class FeedInitialImportPublisher(
   IFeedsRepository feeds,
   IJobOwnership ownership,
   IFeedExecutionPublisher publisher,
   IFeedExecutionStore executions,
   IFeedExecutionStatusStore statuses,
   IConfiguration configuration,
   BaseServiceOptions options,
   TimeProvider clock,
   ILogger<FeedInitialImportPublisher> logger)
{
   /// <summary>Attempts one publication idempotently. The registration remains durable on any safe failure.</summary>
   public async Task<bool> PublishAsync(Feed feed, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(feed);
      cancellationToken.ThrowIfCancellationRequested();
      // An already published or incomplete registration is not an error; it just reports no
      // progress.
      if (feed.InitialImportPublishedAtUtc is not null || feed.InitialImportExecutionId is null ||
          feed.InitialImportRequestedAtUtc is null)
         return false;
      var executionId = feed.InitialImportExecutionId.Value;
      var requestedAt = feed.InitialImportRequestedAtUtc.Value;
      if (feed.Id <= 0 || executionId == Guid.Empty || requestedAt == default ||
          requestedAt.Offset != TimeSpan.Zero)
      {
         throw new InvalidOperationException("Pending initial import has an invalid identity or UTC timestamp.");
      }
      ArgumentException.ThrowIfNullOrWhiteSpace(feed.ApiName);
      // Job names are normalized, so " Orders " becomes "orders".
      var jobName = feed.ApiName.Trim().ToLowerInvariant();
      // When ExecutionQueues is null, the comparison with true fails and the feed is skipped.
      if (options.ExecutionQueues?.ContainsJob(jobName) != true) return false;
      if (!IsPublishingEnabled(jobName)) return false;
      // For example, "/Api/" gives "api", while a null or blank PathBase falls back to "common".
      var scope = options.PathBase?.Trim('/').ToLowerInvariant();
      if (string.IsNullOrWhiteSpace(scope)) scope = "common";
      using var publishingActivity = FeedTelemetry.Activity.StartActivity(
         "PublishInitialImport", ActivityKind.Internal);
      var currentActivity = Activity.Current;
      // Only W3C-format activities are copied into TraceParent and TraceState; other formats leave
      // both null.
      var traceActivity = currentActivity?.IdFormat == ActivityIdFormat.W3C ? currentActivity : null;
      var message = new FeedExecutionMessage
      {
         SchemaVersion = FeedExecutionMessage.CurrentSchemaVersion,
         DeploymentScope = scope,
         JobName = jobName,
         FeedId = feed.Id,
         ExecutionId = executionId,
         ScheduledAtUtc = requestedAt,
         EnqueuedAtUtc = clock.GetUtcNow(),
         TraceParent = traceActivity?.Id,
         TraceState = traceActivity?.TraceStateString
      };

      // When no claim is returned, the send is skipped and the method goes straight to the status
      // check, so acknowledgement rests on the stored execution status alone.
      var claim = await executions.TryPreparePublicationAsync(message, cancellationToken);
      if (claim is not null)
      {
         if (claim.Message.ExecutionId != executionId || claim.Message.FeedId != feed.Id)
            throw new InvalidOperationException("Initial publication claim does not match the registration.");
         // Publishing is checked again after claiming, so a flag or ownership change in between
         // stops the send and the claim is not marked published.
         if (!IsPublishingEnabled(jobName)) return false;
         await publisher.PublishAsync(claim.Message, cancellationToken);
         // Marking follows the send, so a failed send throws before the claim is marked.
         await executions.MarkPublishedAsync(claim, cancellationToken);
      }
      var status = await statuses.GetExecutionStatusAsync(scope, jobName, executionId, cancellationToken);
      // With no status yet, the registration stays pending for a later pass.
      if (status is null) return false;
      if (status.DeploymentScope != scope || status.JobName != jobName ||
          status.ExecutionId != executionId || status.FeedId != feed.Id)
      {
         throw new InvalidOperationException("Execution history does not match the registration.");
      }
      // An execution still in Publishing is not acknowledged yet.
      if (status.State == "Publishing") return false;
      // Any of these known states counts as past publication and allows acknowledgement. Any other
      // value throws.
      if (status.State is not ("Pending" or "Running" or "Retrying" or "Poisoned" or
         "Quarantining" or "Completed" or "Parked"))
      {
         throw new InvalidOperationException("Execution history has an unknown state.");
      }
      var acknowledged = await feeds.MarkInitialImportPublishedAsync(
         feed.Id, executionId, clock.GetUtcNow(), cancellationToken);
      if (acknowledged)
      {
         logger.LogInformation(
            "Initial import publication acknowledged for {DeploymentScope}/{JobName}, feed {FeedId}, " +
            "execution {ExecutionId}; state {ExecutionState}.",
            scope, jobName, feed.Id, executionId, status.State);
      }
      // A false acknowledgement is returned as no progress, and nothing is logged.
      return acknowledged;
   }

   /// <summary>
   /// Both the global flag and queue ownership of the job are required. A missing flag reads as
   /// false.
   /// </summary>
   private bool IsPublishingEnabled(string jobName) =>
      configuration.GetValue<bool>("FeedPublishing:Enabled") &&
      ownership.GetOwner(jobName) == JobOwner.Queue;
}
