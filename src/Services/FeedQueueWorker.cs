using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Polls the single job's queue while FeedWorker:Enabled is true.</summary>
internal sealed class FeedQueueWorker(
   IServiceScopeFactory scopes,
   IFeedQueueTransport transport,
   FeedWorkerJob job,
   FeedWorkerOptions options,
   ILogger<FeedQueueWorker> logger) : BackgroundService
{
   protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
      PollAsync(scopes, transport, job, options, logger, stoppingToken);

   /// <summary>
   /// Each delivery gets its own scope; an error is logged and the loop goes on.
   /// </summary>
   internal static async Task PollAsync(
      IServiceScopeFactory scopes,
      IFeedQueueTransport transport,
      FeedWorkerJob job,
      FeedWorkerOptions options,
      ILogger logger,
      CancellationToken stoppingToken)
   {
      if (!options.Enabled)
      {
         logger.LogWarning("FeedWorker:Enabled is not true; {JobName} is not polled.", job.JobName);
         return;
      }
      logger.LogInformation("Polling the queue of {JobName}.", job.JobName);
      while (!stoppingToken.IsCancellationRequested)
      {
         try
         {
            FeedQueueDelivery delivery;
            using (var poll = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
               poll.CancelAfter(options.QueuePollTimeout);
               delivery = await transport.ReceiveAsync(options.VisibilityTimeout, poll.Token);
            }
            if (delivery is null)
            {
               await Task.Delay(options.PollInterval, stoppingToken);
               continue;
            }
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<FeedMessageProcessor>()
               .ProcessAsync(delivery, transport, job, stoppingToken);
         }
         catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
         {
            break;
         }
         catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception))
         {
            logger.LogError(exception, "Queue processing for {JobName} failed; polling goes on.", job.JobName);
            try { await Task.Delay(options.PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
         }
      }
   }
}
