/*
 * OpenTelemetry log processor that runs when a record carrying an exception completes. It detaches
 * the exception object and stores redacted type, message and stack text as the exception
 * attributes instead.
 */
using OpenTelemetry;
using OpenTelemetry.Logs;

namespace BraviNor.Base.Helpers;

internal sealed class FeedExceptionLogProcessor(FeedLogRedactor redactor) : BaseProcessor<LogRecord>
{
   private readonly FeedLogRedactor redactor = redactor;

   public override void OnEnd(LogRecord record)
   {
      var exception = record.Exception;
      if (exception is null) {
         return;
      }

      // Any existing exception attributes are dropped first so the redacted ones are not
      // duplicated. A null attribute list starts out empty.
      record.Exception = null;
      var attributes = record.Attributes?
                             .Where(property => property.Key is not ("exception.type" or "exception.message" or "exception.stacktrace"))
                             .ToList() ?? [];
      attributes.Add(new("exception.type", redactor.RedactText(exception.GetType().FullName)));
      attributes.Add(new("exception.message", redactor.RedactText(exception.Message)));
      attributes.Add(new("exception.stacktrace", FeedLogExceptionText.Format(exception, redactor)));
      record.Attributes = attributes;
   }
}
