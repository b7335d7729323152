/*
 * Builds the list of literal strings that log redaction should search for by walking every
 * non-null configuration entry. Each value is first checked as an absolute URI for a userinfo
 * password and signature-like query values. Values under sensitive-looking keys are then added
 * whole and, when they parse as connection strings, their sensitive-keyed parts are added too. A
 * single ordinal set gathers everything, so a value repeated under several keys appears once in
 * the returned list.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Reads configured values that must be removed from logs and sink sanitizers.
/// </summary>
internal static class FeedLogSecretValues
{
    /// <summary>
    /// Read distinct configured secret values, including connection-string password values and reusable URI credentials.
    /// </summary>
    /// <param name="configuration">Configuration to enumerate. Ownership is not transferred.</param>
    /// <exception cref="ArgumentNullException"><paramref name="configuration"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<string> Read(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Ordinal comparison keeps values that differ only in case as separate entries.
        var secrets = new HashSet<string>(StringComparer.Ordinal);

        foreach (
            var pair in configuration.AsEnumerable().Where(pair => pair.Value != null)
        )
        {
            // The URI check runs before the key test, so credentials inside a URL stored under an
            // ordinary key are still collected.
            AddUriSecrets(pair.Value, secrets);

            if (
                !FeedLogRedactor.IsSensitiveKey(pair.Key)
                || string.IsNullOrWhiteSpace(pair.Value)
            )
            {
                continue;
            }

            // The whole value is kept as well as its parts, e.g. "Server=x;Password=p" yields both
            // the full string and "p".
            secrets.Add(pair.Value);
            AddConnectionStringSecrets(pair.Value, secrets);
        }

        return [.. secrets];
    }

    /// <summary>
    /// Extract sensitive values from standard connection-string syntax.
    /// </summary>
    private static void AddConnectionStringSecrets(string value, HashSet<string> secrets)
    {
        var builder = new DbConnectionStringBuilder();

        try
        {
            // An ArgumentException here means the value is not connection-string syntax; only the
            // whole value, already added, is kept.
            builder.ConnectionString = value;
        }
        catch (ArgumentException)
        {
            return;
        }

        foreach (var key in builder.Keys.Cast<string>())
        {
            if (FeedLogRedactor.IsSensitiveKey(key))
            {
                var secret = builder[key]?.ToString();

                if (!string.IsNullOrWhiteSpace(secret))
                {
                    secrets.Add(secret);
                }
            }
        }
    }

    /// <summary>
    /// Add raw and decoded userinfo and known signed-token query values from an absolute URI.
    /// </summary>
    private static void AddUriSecrets(string value, HashSet<string> secrets)
    {
        if (
            value == null
            || string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
        )
        {
            return;
        }

        var containsSecret = false;
        // UserInfo is the still-escaped "user:pass" part; only text after the first colon is
        // taken, so a user name with no password adds nothing.
        var userInfoSeparator = uri.UserInfo.IndexOf(':');

        if (userInfoSeparator >= 0)
        {
            AddSecret(uri.UserInfo[(userInfoSeparator + 1)..]);
        }

        foreach (
            var parameter in uri.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
        )
        {
            var separator = parameter.IndexOf('=');

            if (separator < 0)
            {
                continue;
            }

            var name = WebUtility.UrlDecode(parameter[..separator]);

            // Besides sensitive-looking names, the signature parameters sig, sas and signature are
            // matched case-insensitively.
            if (
                FeedLogRedactor.IsSensitiveKey(name)
                || name.Equals("sig", StringComparison.OrdinalIgnoreCase)
                || name.Equals("sas", StringComparison.OrdinalIgnoreCase)
                || name.Equals("signature", StringComparison.OrdinalIgnoreCase)
            )
            {
                AddSecret(parameter[(separator + 1)..], true);
            }
        }

        // Once any part was a secret, the full URI string is added too, so the whole URL is
        // replaced as one unit.
        if (containsSecret)
        {
            secrets.Add(value);
        }

        // Raw and decoded forms are all added because a log may contain any of them: for a query
        // value "a%2Bb+c", UnescapeDataString gives "a+b+c" and UrlDecode, which also turns '+'
        // into a space, gives "a+b c".
        void AddSecret(string raw, bool isQueryValue = false)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            containsSecret = true;
            secrets.Add(raw);

            var unescaped = Uri.UnescapeDataString(raw);

            if (!string.IsNullOrWhiteSpace(unescaped))
            {
                secrets.Add(unescaped);
            }

            if (isQueryValue)
            {
                var unescapedQueryValue = WebUtility.UrlDecode(raw);

                if (!string.IsNullOrWhiteSpace(unescapedQueryValue))
                {
                    secrets.Add(unescapedQueryValue);
                }
            }
        }
    }
}
