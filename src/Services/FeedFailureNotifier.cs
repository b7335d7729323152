/*
 * Posts a Teams card asking operators to review a poisoned execution, or only logs a warning in
 * Development. Unlike BackgroundTeamsClient, send and HTTP failures are not caught, so callers see
 * them.
 */
using BraviNor.Base.Entities.TeamsClient;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace BraviNor.Base.Services;

/// <summary>Notifies operators of feed-health incidents that require manual review.</summary>
internal sealed class FeedFailureNotifier(
   HttpClient client,
   IHostEnvironment environment,
   ILogger<FeedFailureNotifier> logger) : IFeedFailureNotifier
{
   public async Task NotifyAsync(
      string scope,
      string jobName,
      string poisonId,
      string reason,
      CancellationToken cancellationToken)
   {
      if (environment.IsDevelopment())
      {
         // In Development nothing is posted; the warning is the only trace.
         logger.LogWarning("Poison {PoisonId} requires review: {Reason}.", poisonId, reason);
         return;
      }
      var card = new TeamsCard
      {
         Title = $"{scope.ToUpperInvariant()} - {jobName} requires manual review",
         Text = $"Poison ID: {poisonId}\n\n{reason}\n\nInspect the poison queue and its referenced execution-table record."
      };
      using var response = await client.PostAsJsonAsync("", card, cancellationToken);
      // A non-success status throws HttpRequestException to the caller.
      response.EnsureSuccessStatusCode();
   }
}
