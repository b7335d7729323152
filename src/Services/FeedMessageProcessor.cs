/*
 * Handles one queue delivery by decoding it, asking the execution store how to treat it, and then
 * running, deferring, deleting or poisoning it. RunAsync runs the job while it renews the store's
 * lease and the message's visibility together. It then completes and deletes the message, or on
 * failure records a retry or poisons the message. PoisonAsync moves the message to the poison
 * queue and notifies, resuming from whatever the store has already recorded. Each visibility
 * change returns a new pop receipt, so the latest receipt is threaded through to the final delete.
 * Every outcome records a telemetry label.
 */
using System.Diagnostics;
using System.Text.Json;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Handles one queue delivery: claim it in the execution table, run its job, then settle the message.</summary>
internal sealed class FeedMessageProcessor(
   IFeedProcessingStore store,
   IJobRunner runner,
   IFeedsContext feeds,
   IFeedFailureNotifier notifier,
   FeedWorkerOptions options,
   BaseServiceOptions serviceOptions,
   TimeProvider clock,
   ILogger<FeedMessageProcessor> logger)
{
   /// <summary>
   /// Failures on attempts 1 and 2 are retried, and a failure on attempt 3 poisons the message.
   /// </summary>
   private const int MaximumAttempts = 3;
   /// <summary>
   /// Web defaults read camelCase property names case-insensitively.
   /// </summary>
   private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

   public async Task ProcessAsync(
      FeedQueueDelivery delivery,
      IFeedQueueTransport transport,
      FeedWorkerJob job,
      CancellationToken cancellationToken)
   {
      var scope = FeedExecutionIdentity.Scope(serviceOptions);
      var message = Read(delivery.Body);
      if (message is null)
      {
         // An unreadable message has no claim, so it is poisoned with a null claim and the
         // delivery's own pop receipt.
         await PoisonAsync(scope, job.JobName, delivery, transport, delivery.PopReceipt, null,
            "The queue message is not a readable feed execution.", cancellationToken);
         return;
      }

      var decision = await store.TryAcquireAsync(message, options.VisibilityTimeout, cancellationToken);
      switch (decision.Disposition)
      {
         case FeedExecutionDisposition.Process:
            await RunAsync(scope, delivery, transport, job, decision.Claim!, cancellationToken);
            return;
         case FeedExecutionDisposition.Busy:
         case FeedExecutionDisposition.NotDue:
         case FeedExecutionDisposition.NotPublished:
            // The message comes back when the holder's lease ends, or after one visibility period.
            var now = clock.GetUtcNow();
            // For example, if the lease ends at 12:00:40 and it is now 12:00:10, the delay is 30
            // seconds. Without a future lease, the delay is one visibility timeout.
            var delay = decision.LeaseUntilUtc is { } until && until > now ? until - now : options.VisibilityTimeout;
            await transport.ChangeVisibilityAsync(delivery, delivery.PopReceipt, delay, cancellationToken);
            FeedTelemetry.Record(scope, message.JobName, "deferred");
            return;
         // The remaining dispositions, such as AlreadyClaimed, Superseded or OfflineSkipped, drop
         // the message without running the job.
         default:
            await transport.DeleteAsync(delivery, delivery.PopReceipt, cancellationToken);
            FeedTelemetry.Record(scope, message.JobName, "skipped");
            return;
      }
   }

   private async Task RunAsync(
      string scope,
      FeedQueueDelivery delivery,
      IFeedQueueTransport transport,
      FeedWorkerJob job,
      FeedProcessingClaim claim,
      CancellationToken cancellationToken)
   {
      var started = Stopwatch.GetTimestamp();
      // This is the number of seconds from enqueue to the start of processing, recorded with the
      // outcome.
      var queueAge = (clock.GetUtcNow() - claim.Message.EnqueuedAtUtc).TotalSeconds;
      var popReceipt = delivery.PopReceipt;
      using var logScope = logger.BeginScope(new Dictionary<string, object?>
      {
         ["JobName"] = claim.Message.JobName,
         ["FeedId"] = claim.Message.FeedId,
         ["ExecutionId"] = claim.Message.ExecutionId,
         ["Attempt"] = claim.Attempt
      });
      try
      {
         var feed = await feeds.Feeds.FindAsync([claim.Message.FeedId], cancellationToken)
            ?? throw new InvalidOperationException($"Feed {claim.Message.FeedId} was not found.");
         // The linked source lets this method stop the job and the pending delay without
         // cancelling the caller's token.
         using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         var run = runner.RunAsync(feed, job.JobType, job.Timeout, claim.Message.ExecutionId.ToString(), stop.Token);
         // The table lease and the queue visibility are renewed together while the job runs.
         while (await Task.WhenAny(run, Task.Delay(options.RenewalInterval, clock, stop.Token)) != run)
         {
            // Renewal uses the caller's token, not stop.Token.
            if (!await store.RenewAsync(claim, options.VisibilityTimeout, cancellationToken))
            {
               // Another worker may own the execution now; the message is left for the store to judge.
               stop.Cancel();
               logger.LogWarning("The processing lease was lost; the job was stopped.");
               // Nothing is deleted or recorded as failed here, so the message stays in the queue.
               return;
            }
            popReceipt = await transport.ChangeVisibilityAsync(delivery, popReceipt, options.VisibilityTimeout, cancellationToken);
         }
         // This ends the pending delay. Awaiting run then rethrows any exception from the job into
         // the catch below.
         stop.Cancel();
         await run;
      }
      catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception) && !cancellationToken.IsCancellationRequested)
      {
         logger.LogError(exception, "Feed execution failed on attempt {Attempt}.", claim.Attempt);
         // For example, a missing feed gives "InvalidOperationException: Feed 7 was not found.",
         // which is retried like any other failure.
         var reason = $"{exception.GetType().Name}: {exception.Message}";
         if (claim.Attempt < MaximumAttempts)
         {
            // When the store returns no retry delay, the message reappears after one visibility
            // timeout.
            var delay = await store.RecordFailureAsync(claim, reason, options, cancellationToken);
            await transport.ChangeVisibilityAsync(delivery, popReceipt, delay ?? options.VisibilityTimeout, cancellationToken);
            FeedTelemetry.Record(scope, claim.Message.JobName, "retrying", Elapsed(started), queueAge);
            return;
         }
         await PoisonAsync(scope, claim.Message.JobName, delivery, transport, popReceipt, claim, reason, cancellationToken);
         return;
      }
      // The store is marked complete before the queue message is deleted.
      await store.CompleteAsync(claim, cancellationToken);
      await transport.DeleteAsync(delivery, popReceipt, cancellationToken);
      FeedTelemetry.Record(scope, claim.Message.JobName, "completed", Elapsed(started), queueAge);
   }

   /// <summary>
   /// Each step is recorded before the next, so a worker that stops midway resumes from the
   /// stored record; the queue message is deleted last.
   /// </summary>
   private async Task PoisonAsync(
      string scope,
      string jobName,
      FeedQueueDelivery delivery,
      IFeedQueueTransport transport,
      string popReceipt,
      FeedProcessingClaim? claim,
      string reason,
      CancellationToken cancellationToken)
   {
      // The prepared record's Sent and Notified flags show which steps an earlier attempt already
      // finished.
      var poison = await store.PreparePoisonAsync(scope, jobName, delivery, claim, reason, cancellationToken);
      if (!poison.Sent)
      {
         await transport.SendPoisonAsync(poison, cancellationToken);
         await store.ConfirmPoisonAsync(poison, claim, cancellationToken);
      }
      if (!poison.Notified)
      {
         try
         {
            // A notification failure is logged and does not stop the message from being deleted.
            await notifier.NotifyAsync(scope, jobName, poison.PoisonId, reason, cancellationToken);
            await store.MarkPoisonNotifiedAsync(poison, cancellationToken);
         }
         catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception) && !cancellationToken.IsCancellationRequested)
         {
            // The poison is kept and reviewable; only the notice is lost.
            logger.LogError(exception, "Poison {PoisonId} was stored but the notification failed.", poison.PoisonId);
         }
      }
      await transport.DeleteAsync(delivery, popReceipt, cancellationToken);
      logger.LogWarning("Message moved to the poison queue as {PoisonId}.", poison.PoisonId);
      FeedTelemetry.Record(scope, jobName, "poisoned");
   }

   private static FeedExecutionMessage? Read(string body)
   {
      try
      {
         var message = JsonSerializer.Deserialize<FeedExecutionMessage>(body, JsonOptions);
         // A message must have the current schema version, a non-blank scope and job name, a
         // positive feed id and a non-empty execution id. Any other message, or JSON that reads as
         // null, is treated as unreadable.
         return message?.SchemaVersion == FeedExecutionMessage.CurrentSchemaVersion &&
            !string.IsNullOrWhiteSpace(message.DeploymentScope) && !string.IsNullOrWhiteSpace(message.JobName) &&
            message.FeedId > 0 && message.ExecutionId != Guid.Empty
            ? message
            : null;
      }
      catch (JsonException)
      {
         return null;
      }
   }

   /// <summary>
   /// This converts Stopwatch ticks since started into seconds for telemetry.
   /// </summary>
   private static double Elapsed(long started) => Stopwatch.GetElapsedTime(started).TotalSeconds;
}
