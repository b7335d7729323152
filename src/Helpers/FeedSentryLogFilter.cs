/*
 * Decides whether a Sentry structured log may be kept, returning the log or null to reject it.
 * Only logs whose "sentry.origin" attribute marks them as coming from the logging extensions pass.
 * Even then, the log is kept only if redaction would change nothing in its message, template,
 * parameter names and values, or the listed SDK attributes. Passing parameters are copied onto the
 * log as attributes. Any non-fatal exception also rejects the log.
 */
using Sentry;

namespace BraviNor.Base.Helpers;

internal sealed class FeedSentryLogFilter(FeedLogRedactor redactor)
{
    private static readonly string[] DefaultAttributes =
    {
        "sentry.environment",
        "sentry.release",
        "sentry.dotnet",
        "sentry.sdk.name",
        "sentry.sdk.version",
        "server.address",
        "user.id",
        "user.name",
        "user.email",
        "category.name",
        "event.name",
        "event.id"
    };

    private readonly FeedLogRedactor redactor = redactor;

    public SentryLog? Filter(SentryLog log)
    {
        try
        {
            if (!log.TryGetAttribute("sentry.origin", out var origin) ||
                origin is not string value || value != "auto.log.extensions_logging")
            {
                return null;
            }

            // Redaction is used as a test, not applied: if RedactText would alter the text, the
            // log is rejected rather than rewritten.
            if (!string.Equals(log.Message, redactor.RedactText(log.Message), StringComparison.Ordinal) ||
                !string.Equals(log.Template, redactor.RedactText(log.Template), StringComparison.Ordinal))
            {
                return null;
            }

            foreach (var parameter in log.Parameters)
            {
                var redactedValue = redactor.RedactProperty(parameter.Key, parameter.Value);
                if (!string.Equals(parameter.Key, redactor.RedactText(parameter.Key), StringComparison.Ordinal) ||
                    !Equals(redactedValue, parameter.Value))
                {
                    return null;
                }

                // Null values and keys under the "sentry." prefix are not copied, so a parameter
                // cannot set an SDK-prefixed attribute.
                if (redactedValue is not null && !parameter.Key.StartsWith("sentry.", StringComparison.Ordinal))
                {
                    log.SetAttribute(parameter.Key, redactedValue);
                }
            }

            // Attributes the SDK adds itself are held to the same rule.
            foreach (var key in DefaultAttributes)
            {
                // Keys absent from the log are skipped and do not cause rejection.
                if (log.TryGetAttribute(key, out var attribute) && !Equals(redactor.RedactProperty(key, attribute), attribute))
                {
                    return null;
                }
            }

            return log;
        }
        catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception)) { return null; }
    }
}
