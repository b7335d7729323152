/*
 * Produces a sanitized copy of a Sentry event by round-tripping it through JSON. The event is
 * serialized, every element is rewritten recursively while properties in the omitted set or with
 * sensitive-looking names are dropped and all strings are redacted, and the result is parsed back
 * into a new event. Property names are passed down the recursion so URL fields can lose
 * credentials, query and fragment before secret replacement. Any non-fatal failure returns null,
 * so callers get either the rewritten event or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Sentry;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Redacts sensitive structured JSON values before a Sentry event reaches a network transport.
/// </summary>
/// <param name="redactor">Redactor for JSON property values.</param>
internal sealed class FeedSentryEventFilter(FeedLogRedactor redactor)
{
    private readonly FeedLogRedactor redactor = redactor;
    /// <summary>
    /// Names whose whole subtree is dropped at any depth, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> OmittedFields = new(
        StringComparer.OrdinalIgnoreCase
    )
    {
        "data",
        "vars",
        "env",
        "query_string",
        "pre_context",
        "context_line",
        "post_context",
    };

    /// <summary>
    /// Return a sanitized copy of the supplied event.
    /// </summary>
    /// <remarks>
    /// Serialize the event as JSON, redact sensitive fields, then parse the sanitized payload. The original event is not modified.
    /// </remarks>
    /// <param name="sentryEvent">Event to sanitize. It is not mutated.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sentryEvent"/> is <see langword="null"/>.</exception>
    public SentryEvent Filter(SentryEvent sentryEvent)
    {
        ArgumentNullException.ThrowIfNull(sentryEvent);

        try
        {
            using var source = new MemoryStream();

            // The writer is disposed, and so flushed, before source.ToArray so the buffer holds
            // the complete JSON.
            using (var writer = new Utf8JsonWriter(source))
            {
                sentryEvent.WriteTo(writer, null);
            }

            using var document = JsonDocument
                .Parse(source.ToArray());
            using var filteredBytes = new MemoryStream();

            using (var filteredWriter = new Utf8JsonWriter(filteredBytes))
            {
                WriteFiltered(document.RootElement, filteredWriter, null);
            }

            using var filtered = JsonDocument
                .Parse(filteredBytes.ToArray());

            // Clone detaches the root element from the document, which is disposed when the method
            // returns.
            return SentryEvent.FromJson(filtered.RootElement.Clone());
        }
        catch (Exception exception) when (!FeedExceptionPolicy.IsFatal(exception))
        {
            // Drop an unusable event rather than send the raw copy.
            return null;
        }
    }

    private void WriteFiltered(
        JsonElement element,
        Utf8JsonWriter writer,
        string fieldName
    )
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();

                foreach (var property in element.EnumerateObject())
                {
                    // A matching property is removed entirely, name and value, rather than
                    // replaced with the filtered marker.
                    if (
                        OmittedFields.Contains(property.Name)
                        || FeedLogRedactor.IsSensitiveKey(property.Name)
                    )
                    {
                        continue;
                    }

                    // The written name has secrets replaced, while the unredacted name is passed
                    // down so URL detection still matches.
                    writer.WritePropertyName(
                        redactor.RedactText(property.Name) ?? string.Empty
                    );
                    WriteFiltered(property.Value, writer, property.Name);
                }

                writer.WriteEndObject();

                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();

                foreach (var item in element.EnumerateArray())
                {
                    // Array items inherit the parent's field name, so strings in an array under
                    // "url" get the same URL handling.
                    WriteFiltered(item, writer, fieldName);
                }

                writer.WriteEndArray();

                return;
            case JsonValueKind.String:
                writer.WriteStringValue(FilterText(element.GetString(), fieldName));

                return;
            default:
                // Numbers, booleans and null are copied unchanged.
                element.WriteTo(writer);

                return;
        }
    }

    private string FilterText(string text, string fieldName)
    {
        if (
            fieldName?.ToLowerInvariant() is "url" or "uri" or "request_url" or "http.url" or "url.full"
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
        )
        {
            text = new UriBuilder(uri)
            {
                UserName = string.Empty,
                Password = string.Empty,
                Query = string.Empty,
                Fragment = string.Empty,
            }.Uri.AbsoluteUri;
        }

        // Every string, rebuilt or not, still goes through known-secret replacement.
        return redactor.RedactText(text);
    }
}
