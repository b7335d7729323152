/*
 * Runs a supplied flush delegate once and gives every caller the same task. When the flush fails
 * or times out, it writes a warning to stderr instead of throwing.
 */
using System.Threading.Tasks;

namespace BraviNor.Base.Helpers;

internal sealed class FeedLogFlusher(Func<TimeSpan, Task> flush)
{
   private readonly Func<TimeSpan, Task> flush = flush ?? throw new ArgumentNullException(nameof(flush));
   private Task? shutdownFlush;
   private readonly object gate = new();

   public Task FlushAsync()
   {
      lock (gate) {
         // The lock ensures that only one flush task is ever created, even when several callers
         // arrive at once.
         return shutdownFlush ??= FlushCoreAsync();
      }
   }

   private async Task FlushCoreAsync()
   {
      try {
         // The delegate is given 3 seconds, and the await is abandoned after 4 seconds.
         await flush(TimeSpan.FromSeconds(3)).WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false);
      } catch (Exception ex) when (!FeedExceptionPolicy.IsFatal(ex)) {
         // A failure to write the warning is also ignored, so non-fatal exceptions never escape
         // the flush.
         try {
            Console.Error.WriteLine("Sentry flush did not complete; buffered logs may be lost.");
         } catch (Exception consoleException) when (!FeedExceptionPolicy.IsFatal(consoleException)) {
         }
      }
   }
}
