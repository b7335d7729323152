using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Redacts names and values in scopes popped from a logger scope stack.
/// </summary>
/// <param name="inner">Provider that owns the scope stack.</param>
/// <param name="redactor">Structured log redactor.</param>
/// <exception cref="ArgumentNullException"><paramref name="inner"/> or <paramref name="redactor"/> is <see langword="null"/>.</exception>
internal sealed class FeedLogScopeProvider(
    IExternalScopeProvider inner,
    FeedLogRedactor redactor
) : IExternalScopeProvider
{
    private readonly IExternalScopeProvider inner =
        inner ?? throw new ArgumentNullException(nameof(inner));
    private readonly FeedLogRedactor redactor =
        redactor ?? throw new ArgumentNullException(nameof(redactor));

    /// <inheritdoc />
    public IDisposable Push(object state) => inner.Push(state);

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">The callback is <see langword="null"/>.</exception>
    public void ForEachScope<TState>(Action<object, TState> callback, TState state)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // Scopes are stored raw and redacted only when they are enumerated, so every ForEachScope
        // caller sees redacted values.
        inner.ForEachScope(
            (scope, callbackState) =>
                callback(RedactScope(scope, redactor), callbackState),
            state
        );
    }

    /// <summary>
    /// Redact an enumerable scope by key and all scalar scope values.
    /// </summary>
    /// <param name="scope">Scope to redact. A null value is returned unchanged.</param>
    /// <param name="redactor">Redactor to use.</param>
    /// <exception cref="ArgumentNullException"><paramref name="redactor"/> is <see langword="null"/>.</exception>
    public static object RedactScope(object scope, FeedLogRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(redactor);

        if (scope is not IEnumerable<KeyValuePair<string, object>> values)
        {
            // A non-sequence scope is treated as a single value with no key, so any other object
            // becomes "[Filtered]".
            return redactor.RedactProperty(null, scope);
        }

        // Keys are checked for sensitivity before they are redacted, and the result is copied into
        // an array so later changes to the source do not leak through.
        return new ScopeValues(
            [
                .. values.Select(property => new KeyValuePair<string, object>(
                    redactor.RedactText(property.Key) ?? string.Empty,
                    redactor.RedactProperty(property.Key, property.Value)
                )),
            ]
        );
    }

    private sealed class ScopeValues(KeyValuePair<string, object>[] values)
        : IReadOnlyList<KeyValuePair<string, object>>
    {
        public int Count => values.Length;

        public KeyValuePair<string, object> this[int index] => values[index];

        public System.Collections.Generic.IEnumerator<KeyValuePair<string, object>>
            GetEnumerator() => ((IEnumerable<KeyValuePair<string, object>>)values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The template is left out so text sinks print only name=value pairs.
        /// </summary>
        public override string ToString() =>
            string.Join(
                ", ",
                values
                    .Where(property => property.Key != "{OriginalFormat}")
                    .Select(property =>
                        $"{property.Key}={Convert.ToString(property.Value, CultureInfo.InvariantCulture)}"
                    )
            );
    }
}
