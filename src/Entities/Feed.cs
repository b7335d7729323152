namespace BraviNor.Base.Entities;

/// <summary>
/// One configured feed: the job (ApiName) that imports it and the arguments that job receives.
/// </summary>
public class Feed
{
    public int Id { get; set; }

    public string ApiName { get; set; }

    /// <summary>
    /// Passed unchanged to <see cref="Interfaces.IJob.Execute"/>.
    /// </summary>
    public string Arguments { get; set; }

    public DateTime LastUsed { get; set; }

    public DateTime? LastFetched { get; set; }

    /// <summary>
    /// Set together with the request time when a first import is requested; the published time
    /// stays null until the publication is acknowledged.
    /// </summary>
    public Guid? InitialImportExecutionId { get; set; }

    public DateTimeOffset? InitialImportRequestedAtUtc { get; set; }

    public DateTimeOffset? InitialImportPublishedAtUtc { get; set; }
}
