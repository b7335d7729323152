/*
 * Runs in the background and repeatedly publishes pending initial imports for every job in the
 * queue map. Each pass asks the repository for up to a batch of pending feeds per queue-owned job
 * and hands each feed to FeedInitialImportPublisher in its own DI scope. Failures are logged per
 * feed and per job, and the pass moves on. A pass that made progress starts the next pass at once.
 * Otherwise the loop waits for the signal or the recovery interval.
 */
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Publishes queue-owned initial imports; one source failure never halts another job.</summary>
internal sealed class FeedInitialImportWorker(
   IServiceScopeFactory scopes,
   FeedInitialImportSignal signal,
   FeedExecutionQueueMap queues,
   IJobOwnership ownership,
   IConfiguration configuration,
   ILogger<FeedInitialImportWorker> logger) : BackgroundService
{
   /// <summary>
   /// Caps how many pending feeds are fetched per job in one pass.
   /// </summary>
   private const int BatchSize = 100;
   private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(30);

   protected override async Task ExecuteAsync(CancellationToken stoppingToken)
   {
      while (!stoppingToken.IsCancellationRequested)
      {
         try
         {
            // Progress skips the wait, so a backlog larger than one batch drains without pausing.
            if (await DrainOnceAsync(stoppingToken)) continue;
         }
         catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
         {
            break;
         }
         catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception))
         {
            // Non-fatal scan errors are logged and the loop still waits before retrying.
            logger.LogError(exception, "Initial import scan failed; pending requests remain stored.");
         }
         // The linked source ends the wait at the 30-second recovery interval or at shutdown,
         // whichever comes first.
         using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
         wait.CancelAfter(RecoveryInterval);
         try { await signal.WaitAsync(wait.Token); }
         catch (OperationCanceledException)
         {
            // A timeout just starts the next pass; only shutdown leaves the loop.
            if (stoppingToken.IsCancellationRequested) break;
         }
      }
   }

   internal async Task<bool> DrainOnceAsync(CancellationToken cancellationToken)
   {
      // With publishing disabled, no job is scanned and the loop falls back to waiting.
      if (!configuration.GetValue<bool>("FeedPublishing:Enabled")) return false;
      var madeProgress = false;
      foreach (var jobName in queues.JobNames)
      {
         cancellationToken.ThrowIfCancellationRequested();
         try
         {
            if (ownership.GetOwner(jobName) != JobOwner.Queue) continue;
            List<Feed> pending;
            // The repository scope is disposed before publishing, so each feed gets its own scope
            // below.
            await using (var scope = scopes.CreateAsyncScope())
            {
               pending = await scope.ServiceProvider.GetRequiredService<IFeedsRepository>()
                  .GetPendingInitialImportsAsync(jobName, BatchSize, cancellationToken);
            }
            foreach (var feed in pending)
            {
               cancellationToken.ThrowIfCancellationRequested();
               try
               {
                  await using var feedScope = scopes.CreateAsyncScope();
                  var publisher = feedScope.ServiceProvider.GetRequiredService<FeedInitialImportPublisher>();
                  // Only a true result counts as progress; skipped or unacknowledged feeds do not.
                  if (await publisher.PublishAsync(feed, cancellationToken)) madeProgress = true;
               }
               catch (Exception exception) when (CanHandle(exception, cancellationToken))
               {
                  logger.LogError(
                     exception,
                     "Initial import publication failed for {JobName}, feed {FeedId}, execution " +
                     "{ExecutionId}. The request remains pending.",
                     jobName, feed.Id, feed.InitialImportExecutionId);
               }
            }
         }
         catch (Exception exception) when (CanHandle(exception, cancellationToken))
         {
            logger.LogError(
               exception,
               "Initial import batch failed for {JobName}; pending requests remain stored.",
               jobName);
         }
      }
      return madeProgress;
   }

   /// <summary>
   /// Fatal exceptions, and cancellation of the caller's own token, propagate. Other cancellations,
   /// such as timeouts, are logged like ordinary failures.
   /// </summary>
   private static bool CanHandle(Exception exception, CancellationToken cancellationToken) =>
      !FeedExceptionPolicy.IsFatal(exception) &&
      (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested);
}
