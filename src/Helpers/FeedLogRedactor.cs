using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Replaces sensitive keys and known secret substrings before text reaches a log sink.
/// </summary>
/// <param name="sensitiveValues">Known sensitive values. Ownership is not transferred and the sequence is not enumerated after construction.</param>
/// <exception cref="ArgumentNullException"><paramref name="sensitiveValues"/> is <see langword="null"/>.</exception>
internal sealed class FeedLogRedactor(IEnumerable<string> sensitiveValues)
{
    /// <summary>
    /// Replacement value used for redacted log content.
    /// </summary>
    public const string Filtered = "[Filtered]";
    /// <summary>
    /// Matching is by substring against a lowercased, letters-and-digits-only key, so "X-Api-Key"
    /// becomes "xapikey" and matches "apikey". Broad parts such as "body" or "arguments" also catch
    /// unrelated keys like "Somebody".
    /// </summary>
    private static readonly string[] SensitiveKeyParts =
    [
        "password",
        "passwd",
        "pwd",
        "secret",
        "token",
        "apikey",
        "authorization",
        "cookie",
        "connectionstring",
        "webhook",
        "certificate",
        "privatekey",
        "dsn",
        "arguments",
        "payload",
        "body",
        "headers",
        "email",
        "accountkey",
        "sharedaccesskey",
        "sharedaccesssignature",
    ];

    /// <summary>
    /// Longest first, so when two secrets share a prefix the longer one wins and no tail of it is
    /// left unmasked.
    /// </summary>
    private readonly string[] secrets =
    [
        .. (sensitiveValues ?? throw new ArgumentNullException(nameof(sensitiveValues)))
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(value => value.Length),
    ];

    /// <summary>
    /// Determine whether a property name represents sensitive structured data.
    /// </summary>
    /// <param name="key">Property name. A null value is treated as non-sensitive.</param>
    public static bool IsSensitiveKey(string key) =>
        !string.IsNullOrEmpty(key)
        && SensitiveKeyParts.Any(part =>
            new string([.. key.Where(char.IsLetterOrDigit)])
                .ToLowerInvariant()
                .Contains(part, StringComparison.Ordinal)
        );

    /// <summary>
    /// Replace known secret substrings with <see cref="Filtered"/>.
    /// </summary>
    /// <param name="text">Text to redact. A null or empty value is returned unchanged.</param>
    public string RedactText(string text)
    {
        // With no configured secrets the text is returned unchanged.
        if (string.IsNullOrEmpty(text) || secrets.Length == 0)
        {
            return text;
        }

        var builder = new StringBuilder();
        var offset = 0;

        // Each pass finds the earliest match of any secret and resumes after it, so overlapping
        // secrets are masked once, from left to right. With secrets "ab" and "bc", "xabcx" becomes
        // "x[Filtered]cx".
        while (offset < text.Length)
        {
            var first = text.Length;
            string firstSecret = null;

            foreach (var secret in secrets)
            {
                var index = text.IndexOf(secret, offset, StringComparison.Ordinal);

                // Matches inside an existing "[Filtered]" marker are skipped; without this a
                // secret such as "Filter" would keep matching the replacement text.
                while (
                    index >= 0 && IsWithinFilteredMarker(text, index, secret.Length)
                )
                {
                    index = text.IndexOf(secret, index + 1, StringComparison.Ordinal);
                }

                if (index >= 0 && index < first)
                {
                    first = index;
                    firstSecret = secret;
                }
            }

            if (firstSecret == null)
            {
                builder.Append(text, offset, text.Length - offset);

                break;
            }

            builder.Append(text, offset, first - offset);
            builder.Append(Filtered);
            offset = first + firstSecret.Length;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Redact a scalar value when its key is sensitive or its formatted text contains a known secret.
    /// </summary>
    /// <param name="key">Redacted property name, or <see langword="null"/> for a direct log state.</param>
    /// <param name="value">Value to inspect. A null value is returned unchanged.</param>
    public object RedactProperty(string key, object value)
    {
        // A sensitive key masks the value even when it is null.
        if (IsSensitiveKey(key))
        {
            return Filtered;
        }

        if (value == null)
        {
            return null;
        }

        // Only strings and primitive-like values are inspected. Any other object is fully masked
        // below, because its ToString output could expose arbitrary fields.
        var formatted =
            value switch
            {
                string text => text,
                bool or
                    char or
                    byte or
                    sbyte or
                    short or
                    ushort or
                    int or
                    uint or
                    long or
                    ulong or
                    float or
                    double or
                    decimal or
                    Guid or
                    DateTime or
                    DateTimeOffset or
                    TimeSpan =>
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                _ => null,
            };

        if (formatted == null)
        {
            return Filtered;
        }

        var redacted = RedactText(formatted);

        if (!string.Equals(formatted, redacted, StringComparison.Ordinal))
        {
            return redacted;
        }

        // An unchanged value keeps its original type instead of becoming a string.
        return value;
    }

    private static bool IsWithinFilteredMarker(string text, int index, int length)
    {
        // Only the nearest '[' at or before the match is checked, so a match counts as inside a
        // marker only if it lies wholly within that marker's span.
        var marker = text.LastIndexOf('[', index);

        return marker >= 0
            && text.AsSpan(marker)
                .StartsWith(Filtered.AsSpan(), StringComparison.Ordinal)
            && index + length <= marker + Filtered.Length;
    }
}
