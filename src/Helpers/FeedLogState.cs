using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Immutable structured state with every property value and external scope redacted.
/// </summary>
internal sealed class FeedLogState : IReadOnlyList<KeyValuePair<string, object>>
{
    private readonly KeyValuePair<string, object>[] properties;
    private readonly string message;

    /// <summary>
    /// Copy properties into a redacted immutable structured log state.
    /// </summary>
    /// <param name="properties">Redacted property values.</param>
    /// <param name="message">Redacted message text.</param>
    private FeedLogState(KeyValuePair<string, object>[] properties, string message)
    {
        this.properties = properties;
        this.message = message;
    }

    /// <summary>
    /// Redact all property values in a logger state.
    /// </summary>
    /// <param name="state">Logger state. A null value is represented as a message-only state.</param>
    /// <param name="redactor">Redactor to use.</param>
    /// <exception cref="ArgumentNullException"><paramref name="redactor"/> is <see langword="null"/>.</exception>
    public static FeedLogState Create(object state, FeedLogRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(redactor);

        // A state that is not a key/value sequence becomes message-only with no properties, so any
        // non-scalar object is rendered as "[Filtered]".
        if (state is not IEnumerable<KeyValuePair<string, object>> values)
        {
            var redactedValue = redactor.RedactProperty(null, state);

            return new FeedLogState(
                [],
                Convert.ToString(redactedValue, CultureInfo.InvariantCulture)
                    ?? string.Empty
            );
        }

        var properties = values
            .Select(property => new KeyValuePair<string, object>(
                redactor.RedactText(property.Key) ?? string.Empty,
                redactor.RedactProperty(property.Key, property.Value)
            ))
            .ToArray();
        // The template is taken after redaction, so a template holding a known secret is already
        // masked.
        var format =
            properties
                .LastOrDefault(property => property.Key == "{OriginalFormat}")
                .Value as string;

        if (format == null)
        {
            // With no template, a name=value list is built from the redacted properties.
            var fallbackMessage = string.Join(
                ", ",
                properties.Select(property =>
                    $"{property.Key}={Convert.ToString(property.Value, CultureInfo.InvariantCulture)}"
                )
            );

            return new FeedLogState(properties, fallbackMessage);
        }

        // Template arguments are filled positionally from the redacted values, which assumes the
        // state lists them in template order.
        var arguments = properties
            .Where(property => property.Key != "{OriginalFormat}")
            .Select(property => property.Value)
            .ToArray();
        var formatter = new MessageFormatter();

        try
        {
            // The standard LoggerExtensions formatter renders the template with the redacted
            // arguments, so placeholders fill exactly as they would normally.
            formatter.LogInformation(format, arguments);
        }
        catch (FormatException)
        {
            // Do not expose an unprocessed template.
            return new FeedLogState(
                properties,
                "Log message could not be formatted."
            );
        }

        return new FeedLogState(properties, formatter.Message);
    }

    /// <summary>
    /// Add active scope and exception state without allowing log-call properties to override it.
    /// </summary>
    /// <remarks>
    /// Append redacted context properties after the structured log values.
    /// </remarks>
    /// <param name="additional">Additional properties to append.</param>
    /// <exception cref="ArgumentNullException"><paramref name="additional"/> is <see langword="null"/>.</exception>
    public FeedLogState WithProperties(
        IEnumerable<KeyValuePair<string, object>> additional
    )
    {
        ArgumentNullException.ThrowIfNull(additional);

        // Existing keys win; duplicates and the template key in the additional properties are
        // dropped.
        var values = properties.ToList();
        var keys = new HashSet<string>(
            properties.Select(property => property.Key),
            StringComparer.Ordinal
        );

        foreach (
            var property in additional.Where(property =>
                property.Key != "{OriginalFormat}" && keys.Add(property.Key)
            )
        )
        {
            values.Add(property);
        }

        return new FeedLogState([.. values], message);
    }

    /// <inheritdoc />
    public int Count => properties.Length;

    /// <inheritdoc />
    public KeyValuePair<string, object> this[int index] => properties[index];

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() =>
        ((IEnumerable<KeyValuePair<string, object>>)properties).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public override string ToString() => message;

    /// <summary>
    /// This sink exists only to capture the text produced by the standard formatting path.
    /// </summary>
    private sealed class MessageFormatter : ILogger
    {
        public string Message { get; private set; } = string.Empty;

        public bool IsEnabled(LogLevel logLevel) => true;

        public IDisposable BeginScope<TState>(TState state) => null;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter
        ) => Message = formatter(state, exception);
    }
}
