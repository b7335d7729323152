/*
 * Wraps another console formatter so that an exception attached to a log entry is replaced by
 * redacted text before the inner formatter writes it. Entries without an exception pass through
 * unchanged. Dispose forwards to the inner formatter at most once, and only when this wrapper owns
 * it.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;

namespace BraviNor.Base.Helpers;

internal sealed class FeedConsoleFormatter(ConsoleFormatter inner, FeedLogRedactor redactor, bool ownsInner = true) : ConsoleFormatter(inner?.Name ?? throw new ArgumentNullException(nameof(inner))), IDisposable
{
   private readonly ConsoleFormatter inner = inner;
   private readonly FeedLogRedactor redactor = redactor ?? throw new ArgumentNullException(nameof(redactor));
   private readonly bool ownsInner = ownsInner;
   private int disposed;

   public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider scopeProvider, TextWriter textWriter)
   {
      var exception = logEntry.Exception;
      if (exception is null) {
         inner.Write(logEntry, scopeProvider, textWriter);
         return;
      }
      // The rebuilt entry keeps the level, category, event, state and formatter, so only the
      // exception output differs.
      var rendered = new LogEntry<TState>(
         logEntry.LogLevel,
         logEntry.Category,
         logEntry.EventId,
         logEntry.State,
         new ConsoleException(FeedLogExceptionText.Format(exception, redactor)),
         logEntry.Formatter);
      inner.Write(rendered, scopeProvider, textWriter);
   }

   public void Dispose()
   {
      // Interlocked.Exchange makes repeated or concurrent Dispose calls dispose the inner
      // formatter only once.
      if (ownsInner && Interlocked.Exchange(ref disposed, 1) == 0) {
         (inner as IDisposable)?.Dispose();
      }
   }

   private sealed class ConsoleException(string text) : Exception(text)
   {
      /// <summary>
      /// Returning Message alone makes the inner formatter print the prepared redacted text without
      /// a type-name prefix.
      /// </summary>
      public override string ToString() => Message;
   }
}
