namespace BraviNor.Base.Entities;

/// <summary>
/// Host-wide options, filled from configuration and then adjusted by the host's callback.
/// </summary>
public sealed class BaseServiceOptions
{
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Also names the deployment scope of every execution (see FeedExecutionIdentity).
    /// </summary>
    public string? PathBase { get; set; }

    public string? MigrationAssembly { get; set; }

    public string? ContentRootPath { get; set; }

    public bool UseAuthentication { get; set; }

    public bool UseResponseCompression { get; set; }

    public bool UseInMemoryDatabase { get; set; }

    /// <summary>
    /// One execution queue per job; null means the single FEED_EXECUTION_QUEUE_NAME queue.
    /// </summary>
    public FeedExecutionQueueMap? ExecutionQueues { get; set; }
}
