using System;
using Azure;
using Azure.Data.Tables;

namespace BraviNor.Base.Entities;

/// <summary>
/// Repräsentiert den aktuellen Ausführungszustand eines Feed-Jobs in Azure Table Storage.
/// </summary>
internal sealed class FeedExecutionEntity : ITableEntity
{
    /// <summary>
    /// Holt oder setzt den von Table Storage verwalteten Zeitstempel der letzten Änderung.
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }
    /// <summary>
    /// Holt oder setzt den ETag, der optimistische nebenläufige Updates unterstützt.
    /// </summary>
    public ETag ETag { get; set; }

    /// <summary>
    /// Holt oder setzt den primären Partitionsschlüssel der Ausführung.
    /// </summary>
    public string PartitionKey { get; set; } = "";
    /// <summary>
    /// Holt oder setzt den primären Zeilenschlüssel der Ausführung.
    /// </summary>
    public string RowKey { get; set; } = "";
    /// <summary>
    /// Holt oder setzt den Bereitstellungsbereich, in dem der Feed-Job geplant wurde.
    /// </summary>
    public string DeploymentScope { get; set; } = "";

    /// <summary>
    /// Holt oder setzt den Tenant-spezifischen Namen des Feed-Jobs.
    /// </summary>
    public string JobName { get; set; } = "";

    /// <summary>
    /// Holt oder setzt die serialisierte Nachricht der Ausführung als JSON.
    /// </summary>
    public string MessageJson { get; set; } = "";

    /// <summary>
    /// Holt oder setzt die Datenbank-ID des zugeordneten Feeds.
    /// </summary>
    public int FeedId { get; set; }

    /// <summary>
    /// Holt oder setzt die aktuell zugeordnete Ausführungs-ID.
    /// </summary>
    public Guid ExecutionId { get; set; }

    /// <summary>
    /// Holt oder setzt die letzte bekannte Versuchsnummer dieser Ausführung.
    /// </summary>
    public int Attempt { get; set; }

    /// <summary>
    /// Holt oder setzt das Token der aktuell aktiven Verarbeitung.
    /// </summary>
    public Guid? ProcessingToken { get; set; }

    /// <summary>
    /// Holt oder setzt den Ablaufzeitpunkt des Verarbeitungs-Leases in UTC.
    /// </summary>
    public DateTimeOffset? ProcessingLeaseUntilUtc { get; set; }

    /// <summary>
    /// Holt oder setzt den frühestmöglichen nächsten Verarbeitungszeitpunkt bei einer späteren Wiederholung.
    /// </summary>
    public DateTimeOffset? NextAttemptUtc { get; set; }

    /// <summary>
    /// Holt oder setzt einen Hinweis auf den zuletzt protokollierten Fehler oder Grund für die Endbedingung dieser Ausführung.
    /// </summary>
    public string LastError { get; set; } = "";

    /// <summary>
    /// Holt oder setzt den aktuellen String-Wert des technischen Ausführungszustands.
    /// </summary>
    public string State { get; set; } = "";

    /// <summary>
    /// Holt oder setzt, ob die Benachrichtigung zu dieser Ausführung bereits versandt wurde.
    /// </summary>
    public bool NotificationSent { get; set; }

    /// <summary>
    /// Holt oder setzt das aktuelle Exklusiv-Token des Publikations-Leases.
    /// </summary>
    public Guid? PublicationToken { get; set; }

    /// <summary>
    /// Holt oder setzt den Ablaufzeitpunkt des Publikations-Leases in UTC.
    /// </summary>
    public DateTimeOffset? PublicationLeaseUntilUtc { get; set; }

    /// <summary>
    /// Holt oder setzt den Zeitpunkt der initialen Enqueue-Aktion in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }

    /// <summary>
    /// Holt oder setzt den letzten bekannten Zeitpunkt einer Zustandsänderung oder eines Heartbeats in UTC.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
