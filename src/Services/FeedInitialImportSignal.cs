using System.Threading.Channels;

namespace BraviNor.Base.Services;

/// <summary>
/// A bounded nudge. The store remains the source of truth; the process-local signal only
/// avoids waiting for the recovery interval after a successful write.
/// </summary>
internal sealed class FeedInitialImportSignal
{
   /// <summary>
   /// Capacity one with DropWrite coalesces any number of notifications into a single pending
   /// wake-up.
   /// </summary>
   private readonly Channel<bool> _notifications = Channel.CreateBounded<bool>(
      new BoundedChannelOptions(1)
      {
         SingleReader = true,
         SingleWriter = false,
         FullMode = BoundedChannelFullMode.DropWrite
      });

   /// <summary>
   /// TryWrite never blocks; when a wake-up is already pending the extra one is dropped.
   /// </summary>
   public void Notify() => _notifications.Writer.TryWrite(true);
   public ValueTask<bool> WaitAsync(CancellationToken cancellationToken) =>
      _notifications.Reader.ReadAsync(cancellationToken);
}
