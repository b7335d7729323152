using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Runs one job for one feed in the current scope and records the feed as fetched.</summary>
internal sealed class JobRunner(
   IServiceProvider services,
   IFeedsRepository feeds,
   ILogger<JobRunner> logger) : IJobRunner
{
   public async Task RunAsync(Feed feed, Type jobType, TimeSpan timeout, string executionId, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(feed);
      // Group workers register their job types as scoped services; a single-job worker does not.
      var job = (IJob)ActivatorUtilities.GetServiceOrCreateInstance(services, jobType);
      using var scope = logger.BeginScope(new Dictionary<string, object?>
      {
         ["FeedId"] = feed.Id,
         ["ExecutionId"] = executionId
      });
      using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      limit.CancelAfter(timeout);
      try
      {
         // WaitAsync also ends a job that ignores its token.
         await job.Execute(feed.Arguments, limit.Token).WaitAsync(limit.Token);
      }
      catch (OperationCanceledException) when (limit.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
      {
         throw new TimeoutException($"{jobType.Name} did not finish within {timeout}.");
      }
      await feeds.UpdateLastFetched(feed.Id, cancellationToken);
      logger.LogInformation("{JobType} finished feed {FeedId}.", jobType.Name, feed.Id);
   }
}
