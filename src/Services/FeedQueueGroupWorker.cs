using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Services;

/// <summary>Polls the queue of every enabled binding of the worker group, each in its own loop.</summary>
internal sealed class FeedQueueGroupWorker(
   IServiceScopeFactory scopes,
   IFeedQueueTransportFactory transports,
   FeedWorkerGroup group,
   FeedWorkerOptions options,
   ILogger<FeedQueueGroupWorker> logger) : BackgroundService
{
   protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
      Task.WhenAll(group.Jobs
         .Where(binding => binding.Enabled)
         .Select(binding => FeedQueueWorker.PollAsync(
            scopes, transports.Create(binding), binding.Job, options, logger, stoppingToken)));
}
