using BraviNor.Base.Entities.TeamsClient;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace BraviNor.Base.Services;

/// <summary>Posts feed-health notifications to Microsoft Teams.</summary>
/// <remarks>Creates a new instance of <see cref="BackgroundTeamsClient"/>.</remarks>
/// <param name="client">The named <see cref="HttpClient"/> for the Teams webhook.</param>
/// <param name="environment">The host environment.</param>
/// <param name="logger">The logger.</param>
internal sealed class BackgroundTeamsClient(
   HttpClient client,
   IHostEnvironment environment,
   ILogger<BackgroundTeamsClient> logger) : ITeamsClient
{
   /// <summary>
   /// Posts a notification to the configured Teams channel.
   /// </summary>
   /// <param name="card">The card to post.</param>
   public async Task SendMessage(TeamsCard card)
   {
      // Development hosts never post; the card is dropped without logging.
      if (environment.IsDevelopment()) return;

      // Delivery failures and timeouts are logged and swallowed, so a notification can never fail
      // the caller; other exceptions still propagate.
      try
      {
         using var response = await client.PostAsJsonAsync("", card);
         response.EnsureSuccessStatusCode();
      }
      catch (HttpRequestException exception)
      {
         logger.LogError(exception, "Could not send import notification to Teams.");
      }
      catch (OperationCanceledException exception)
      {
         logger.LogError(exception, "Import notification to Teams was cancelled or timed out.");
      }
   }
}
