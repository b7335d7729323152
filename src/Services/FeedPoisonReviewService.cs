using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Services;

/// <summary>Poison review for this deployment's scope; a replay is published like a scheduled execution.</summary>
internal sealed class FeedPoisonReviewService(
   IFeedPoisonReviewStore store,
   IFeedExecutionStore executions,
   IFeedExecutionPublisher publisher,
   IJobOwnership ownership,
   IConfiguration configuration,
   BaseServiceOptions options) : IFeedPoisonReviewService
{
   private string Scope => FeedExecutionIdentity.Scope(options);

   public IAsyncEnumerable<FeedPoisonReview> ListAsync(string jobName, CancellationToken cancellationToken) =>
      store.ListPoisonAsync(Scope, jobName, cancellationToken);

   public Task<FeedPoisonReview> InspectAsync(string jobName, string poisonId, CancellationToken cancellationToken) =>
      store.InspectPoisonAsync(Scope, jobName, poisonId, cancellationToken);

   public Task CloseAsync(string jobName, string poisonId, string reviewer, string note, CancellationToken cancellationToken) =>
      store.ClosePoisonAsync(Scope, jobName, poisonId, reviewer, note, cancellationToken);

   public async Task<FeedPoisonReplayResult> ReplayAsync(
      string jobName,
      string poisonId,
      string reviewer,
      string note,
      CancellationToken cancellationToken)
   {
      // Checked before anything is recorded, so a refused replay leaves the poison open.
      if (!configuration.GetValue<bool>("FeedPublishing:Enabled") || ownership.GetOwner(jobName) != JobOwner.Queue)
      {
         return new FeedPoisonReplayResult(null, false,
            "Replay requires Queue ownership and FeedPublishing:Enabled=true.");
      }
      var preparation = await store.PrepareReplayAsync(Scope, jobName, poisonId, reviewer, note, cancellationToken);
      if (preparation.Claim is null)
      {
         return new FeedPoisonReplayResult(preparation.ExecutionId, false, preparation.Status);
      }
      await publisher.PublishAsync(preparation.Claim.Message, cancellationToken);
      await executions.MarkPublishedAsync(preparation.Claim, cancellationToken);
      return new FeedPoisonReplayResult(preparation.ExecutionId, true, preparation.Status);
   }
}
