/*
 * Renders an exception and its nested exceptions as redacted text. It visits them breadth-first
 * and writes each one's type, message and stack trace, with marker lines between them.
 */
namespace BraviNor.Base.Helpers;

internal static class FeedLogExceptionText
{
   public static string Format(Exception exception, FeedLogRedactor redactor)
   {
      ArgumentNullException.ThrowIfNull(exception);
      ArgumentNullException.ThrowIfNull(redactor);

      const int maxExceptions = 32;
      var text = new System.Text.StringBuilder();
      var pending = new Queue<Exception>();
      // Reference identity guards against cycles and shared instances, which would otherwise loop
      // or be repeated.
      var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
      pending.Enqueue(exception);
      // At most 32 distinct exceptions are rendered. Any exceptions still queued after that
      // trigger the omission note below.
      while (pending.Count > 0 && visited.Count < maxExceptions) {
         var current = pending.Dequeue();
         if (!visited.Add(current)) {
            continue;
         }
         if (text.Length > 0) {
            text.AppendLine("--- inner exception ---");
         }
         text.Append(redactor.RedactText(current.GetType().FullName));
         text.Append(": ");
         text.AppendLine(redactor.RedactText(current.Message));
         if (!string.IsNullOrWhiteSpace(current.StackTrace)) {
            text.AppendLine(redactor.RedactText(current.StackTrace));
         }

         // For an AggregateException, every inner exception is queued, not just the first one that
         // InnerException exposes.
         if (current is AggregateException aggregate) {
            foreach (var inner in aggregate.InnerExceptions) {
               pending.Enqueue(inner);
            }
         } else if (current.InnerException is not null) {
            pending.Enqueue(current.InnerException);
         }
      }
      if (pending.Count > 0) {
         text.AppendLine("[Further exception details omitted]");
      }
      return text.ToString().TrimEnd();
   }
}
