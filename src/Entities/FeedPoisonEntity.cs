/*
 * Table-storage row for one exhausted feed message, holding its serialized message, original body,
 * attempt count, failure reason, sent and notified flags, and review and replay fields. String and
 * byte-array properties default to empty rather than null.
 */
using Azure;

using Azure.Data.Tables;

namespace BraviNor.Base.Entities;

internal sealed class FeedPoisonEntity : ITableEntity
{
    public string PartitionKey { get; set; } = "";

    public string RowKey { get; set; } = "";

    /// <summary>
    /// The table service fills in Timestamp and ETag on reads, and the ETag lets updates use
    /// optimistic concurrency.
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }

    public ETag ETag { get; set; }

    public string PoisonId { get; set; } = "";

    public string MessageJson { get; set; } = "";

    public byte[] OriginalBody { get; set; } = [];

    public int Attempt { get; set; }

    public string Reason { get; set; } = "";

    public DateTimeOffset CreatedAtUtc { get; set; }

    public bool Sent { get; set; }

    public bool Notified { get; set; }

    public string ReviewState { get; set; } = "";

    public string ReviewedBy { get; set; } = "";

    public string ReviewNote { get; set; } = "";

    public DateTimeOffset? ReviewedAtUtc { get; set; }

    public Guid? ReplayExecutionId { get; set; }
}
