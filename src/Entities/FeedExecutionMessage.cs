using System;

namespace BraviNor.Base.Entities;

/// <summary>
/// Die Nachricht für einen zu verarbeitenden Feed.
/// </summary>
public sealed record FeedExecutionMessage
{
    /// <summary>
    /// Aktuelle Version des Nachrichtenschemas.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Schema-Version der Nachricht.
    /// </summary>
    public required int SchemaVersion {
        // Because the setter is init-only, a message cannot change after it is built; a different
        // run or attempt needs a new instance, for example via a with-expression.
        get;
        init;
    }

    /// <summary>
    /// Bereitstellungsbereich, in dem der Feed-Job geplant wurde.
    /// </summary>
    public required string DeploymentScope {
        get;
        init;
    }

    /// <summary>
    /// Der aktuell geplante Name des Feed-Jobs.
    /// </summary>
    public required string JobName {
        get;
        init;
    }

    /// <summary>
    /// Technische Datenbank-id des zu erzeugenden Feeds.
    /// </summary>
    public required int FeedId {
        get;
        init;
    }

    /// <summary>
    /// Zugehörige Ausführungs-ID.
    /// </summary>
    public required Guid ExecutionId {
        get;
        init;
    }

    /// <summary>
    /// Der planmäßige Ausführungszeitpunkt in UTC.
    /// </summary>
    public required DateTimeOffset ScheduledAtUtc {
        // The scheduled time can lie well before EnqueuedAtUtc when a due run is queued late, so
        // lateness is their difference.
        get;
        init;
    }

    /// <summary>
    /// Zeitpunkt der Warteschlangenaufnahme in UTC.
    /// </summary>
    public required DateTimeOffset EnqueuedAtUtc {
        get;
        init;
    }

    /// <summary>
    /// Optionale ID der übergeordneten Ausführung, dient der Korrelation.
    /// </summary>
    public Guid? ParentExecutionId {
        // Null means the run has no parent to correlate with.
        get;
        init;
    }

    /// <summary>
    /// W3C-Trace-Kontextfeld <c>traceparent</c> des Senders, sofern vorhanden.
    /// </summary>
    public string TraceParent {
        // Not required and without a default, so this stays null when the sender sets nothing.
        get;
        init;
    }

    /// <summary>
    /// W3C-Trace-Kontextfeld <c>tracestate</c> des Senders, sofern vorhanden.
    /// </summary>
    public string TraceState {
        // Like TraceParent, this stays null unless the sender sets it.
        get;
        init;
    }
}
