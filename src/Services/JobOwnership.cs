using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Services;

/// <summary>Reads FeedOwnership:&lt;job&gt; (Queue or Paused); a job without a setting is run from the queue.</summary>
internal sealed class JobOwnership(IConfiguration configuration) : IJobOwnership
{
   public JobOwner GetOwner(string jobName) =>
      configuration.GetValue<JobOwner?>($"FeedOwnership:{jobName}") ?? JobOwner.Queue;
}
