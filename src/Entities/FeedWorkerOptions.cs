/*
 * Lease, polling and retry timings for the feed worker, with Validate rejecting combinations
 * outside fixed bounds.
 */
namespace BraviNor.Base.Entities;

public sealed class FeedWorkerOptions
{

    public TimeSpan VisibilityTimeout { get; set; } = TimeSpan.FromMinutes(2);
    public TimeSpan RenewalInterval { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan QueuePollTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan FirstRetryDelay { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan SecondRetryDelay { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Enabled { get; set; }

    internal void Validate()
    {
        // Renewal must fire more than three times per visibility window; the defaults give 20s × 3
        // = 60s, under 2 minutes. With a 30s window, renewal must be under 10s.
        if (VisibilityTimeout < TimeSpan.FromSeconds(30) || VisibilityTimeout > TimeSpan.FromHours(1) ||
            RenewalInterval < TimeSpan.FromSeconds(1) || RenewalInterval * 3 >= VisibilityTimeout ||
            PollInterval < TimeSpan.FromMilliseconds(100) || QueuePollTimeout <= TimeSpan.Zero ||
            QueuePollTimeout > TimeSpan.FromMinutes(1) || FirstRetryDelay < TimeSpan.Zero ||
            SecondRetryDelay < TimeSpan.Zero || FirstRetryDelay > TimeSpan.FromDays(7) ||
            SecondRetryDelay > TimeSpan.FromDays(7))
            throw new InvalidOperationException("Invalid FeedWorker lease, polling, or retry timings.");
    }
}
