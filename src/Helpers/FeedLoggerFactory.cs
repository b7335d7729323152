using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using BraviNor.Base.Entities;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Helpers;

/// <summary>
/// Redacts all structured values and scopes emitted through every logger created by this factory.
/// </summary>
/// <remarks>
/// Creates a feed logger factory with redaction, an optional context, and an optional log flusher.
/// </remarks>
/// <param name="inner">Inner logger factory.</param>
/// <param name="redactor">Structured log redactor.</param>
/// <param name="context">Optional feed context attached to every log entry.</param>
/// <param name="flusher">Optional structured log sink.</param>
/// <exception cref="ArgumentNullException"><paramref name="inner"/> or <paramref name="redactor"/> is <see langword="null"/>.</exception>
internal sealed class FeedLoggerFactory(
    ILoggerFactory inner,
    FeedLogRedactor redactor,
    FeedLogContext context = null,
    FeedLogFlusher flusher = null
) : ILoggerFactory
{
    private readonly ILoggerFactory inner = inner ?? throw new ArgumentNullException(nameof(inner));
    private readonly FeedLogRedactor redactor =
        redactor ?? throw new ArgumentNullException(nameof(redactor));
    /// <summary>
    /// Scopes pushed through any logger from this factory share this stack, so every logger sees
    /// the whole active scope chain.
    /// </summary>
    private readonly IExternalScopeProvider scopes = new LoggerExternalScopeProvider();
    /// <summary>
    /// The context scope is redacted once at construction and reused for every entry, so its values
    /// are fixed for the factory's lifetime.
    /// </summary>
    private readonly object contextScope =
        context == null
            ? null
            : FeedLogScopeProvider.RedactScope(
                new Dictionary<string, object>
                {
                    ["Project"] = context.Project,
                    ["Environment"] = context.Environment,
                    ["Component"] = context.Component,
                },
                redactor
            );
    private readonly FeedLogFlusher flusher = flusher;
    private int disposed;

    /// <summary>
    /// Create a logger that preserves the redacted external scope stack.
    /// </summary>
    /// <param name="categoryName">Redacted logger category name.</param>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The returned logger owns and disposes the wrapped inner logger."
    )]
    public ILogger CreateLogger(string categoryName)
    {
        ArgumentNullException.ThrowIfNull(categoryName);

        // The category name is redacted before the inner logger is created, so a secret in a type
        // or category name never reaches provider configuration or output.
        return new FilteredLogger(
            inner.CreateLogger(redactor.RedactText(categoryName) ?? string.Empty),
            redactor,
            contextScope,
            scopes
        );
    }

    /// <summary>
    /// Attach an inner logger provider.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) => inner.AddProvider(provider);

    /// <summary>
    /// Dispose the inner logger factory once.
    /// </summary>
    /// <remarks>
    /// Flushes the log flusher, when present, then disposes the inner logger factory.
    /// </remarks>
    public void Dispose()
    {
        // The exchange makes a second or concurrent Dispose a no-op, so the flusher is never
        // flushed twice and the inner factory is never disposed twice.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            try
            {
                // Pending entries are flushed before the inner factory goes away; the finally
                // still disposes the inner factory when flushing throws.
                flusher?.FlushAsync().GetAwaiter().GetResult();
            }
            finally
            {
                inner.Dispose();
            }
        }
    }

    /// <summary>
    /// Redacts, enriches, and records one structured feed log entry.
    /// </summary>
    private sealed class FilteredLogger(
        ILogger inner,
        FeedLogRedactor redactor,
        object contextScope,
        IExternalScopeProvider scopes
    ) : ILogger
    {
        /// <inheritdoc />
        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

        /// <summary>
        /// Push a redacted scope to both the inner logger and this logger's direct scope stack.
        /// </summary>
        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "CombinedScope owns both scopes and disposes them with the returned token."
        )]
        public IDisposable BeginScope<TState>(TState state)
        {
            // A null redaction result becomes an empty string so both scope stacks always receive
            // a non-null state.
            var redactedState =
                FeedLogScopeProvider.RedactScope(state, redactor) ?? string.Empty;
            // The scope is pushed locally first; if the inner BeginScope throws, the catch pops it
            // so the shared stack does not keep an orphaned entry.
            var localScope = scopes.Push(redactedState);

            try
            {
                return new CombinedScope(localScope, inner.BeginScope(redactedState));
            }
            catch
            {
                localScope.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Format a log entry once, then log an immutable redacted state to the inner logger.
        /// </summary>
        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter
        )
        {
            // Disabled levels return before any redaction or formatting work is done.
            if (!inner.IsEnabled(logLevel))
            {
                return;
            }

            // The context scope is opened on the inner logger only for this one call and closed
            // when Log returns.
            using var scope =
                contextScope == null
                    ? null
                    : inner.BeginScope(contextScope);

            var scopeProperties = new Dictionary<string, object>(StringComparer.Ordinal);

            // Scopes are copied outermost first, so an inner scope overwrites an outer scope's
            // value for the same key.
            scopes.ForEachScope(
                (scope, properties) => AddScope(scope, properties),
                scopeProperties
            );
            // Context is applied last and overwrites any scope key named Project, Environment or
            // Component.
            AddScope(contextScope, scopeProperties);

            if (exception != null)
            {
                // TryAdd keeps a scope-supplied value over the exception fields, and the exception
                // message is redacted because it may echo secrets.
                scopeProperties.TryAdd(
                    "ExceptionType",
                    redactor.RedactText(exception.GetType().FullName)
                );
                scopeProperties.TryAdd(
                    "ExceptionMessage",
                    redactor.RedactText(exception.Message)
                );
            }

            var activity = Activity.Current;

            if (activity != null)
            {
                scopeProperties.TryAdd("TraceId", activity.TraceId.ToString());
                scopeProperties.TryAdd("SpanId", activity.SpanId.ToString());
            }

            // Log-call properties take precedence over every scope, exception and trace property
            // here, because WithProperties skips keys already present.
            var redactedState = FeedLogState
                .Create(state, redactor)
                .WithProperties(scopeProperties);
            var redactedEventId = new EventId(eventId.Id, redactor.RedactText(eventId.Name));

            // The formatter ignores the caller's formatter and uses the already redacted message,
            // so the raw template is never rendered a second time.
            inner.Log(
                logLevel,
                redactedEventId,
                redactedState,
                exception,
                (value, _) => value.ToString()
            );
        }

        private static void AddScope(object scope, IDictionary<string, object> properties)
        {
            // Scopes that are not key/value sequences add no properties.
            if (scope is not IEnumerable<KeyValuePair<string, object>> values)
            {
                return;
            }

            // The template key is excluded so a scope's format string cannot replace the log
            // call's own template.
            foreach (
                var property in values.Where(property => property.Key != "{OriginalFormat}")
            )
            {
                properties[property.Key] = property.Value;
            }
        }
    }

    /// <summary>
    /// Disposes the logger-specific scope and the inner logger scope.
    /// </summary>
    private sealed class CombinedScope(IDisposable localScope, IDisposable innerScope) : IDisposable
    {
        private int disposed;

        /// <summary>
        /// Dispose the local redacted scope and, when present, the inner scope once.
        /// </summary>
        public void Dispose()
        {
            // Repeated disposal is ignored, so one token cannot pop the shared stack twice.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            try
            {
                // The inner scope is closed before the local one, the reverse of the order in
                // which they were opened.
                innerScope?.Dispose();
            }
            finally
            {
                localScope.Dispose();
            }
        }
    }
}
