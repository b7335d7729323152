using System;

namespace BraviNor.Base.Entities;

/// <summary>
/// Im Admin- und Diagnosebereich verwendete, schreibgeschützte Zustandsdarstellung eines Feeds.
/// </summary>
/// <param name="JobName">Name des Feed-Jobs.</param>
/// <param name="FeedId">Datenbank-ID des Feeds.</param>
/// <param name="ExecutionId">ID der gegenwärtigen Ausführung.</param>
/// <param name="State">Technischer Zustand der Ausführung.</param>
/// <param name="Attempt">Versuchsnummer der Ausführung.</param>
/// <param name="CreatedAtUtc">Erstellungszeitpunkt der Ausführung in UTC.</param>
/// <param name="UpdatedAtUtc">Aktuelle Zustandsaktualisierung in UTC.</param>
/// <param name="NextAttemptUtc">Frühester Zeitpunkt des nächsten Versuchs in UTC.</param>
/// <param name="ProcessingLeaseUntilUtc">Ablaufzeitpunkt des Verarbeitungs-Leases in UTC.</param>
/// <param name="Assessment">Lesbare Bewertung des Zustands.</param>
public sealed record FeedExecutionObservation(
    string JobName,
    int FeedId,
    Guid ExecutionId,
    string State,
    int Attempt,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? NextAttemptUtc,
    DateTimeOffset? ProcessingLeaseUntilUtc,
    string Assessment
);
