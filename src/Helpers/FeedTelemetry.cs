/*
 * Holds the process-wide meter and activity source for feed jobs and records job outcomes. Record
 * always adds one to the execution counter. When given, it also records duration and queue age in
 * seconds, all under the same three tags.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace BraviNor.Base.Helpers;

internal static class FeedTelemetry
{
    internal const string MeterName = "BraviNor.Feeds";
    private static readonly Meter Meter = new(MeterName);
    private static readonly Counter<long> Outcomes = Meter.CreateCounter<long>("feed.executions");
    private static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("feed.processing.duration", "s");
    private static readonly Histogram<double> QueueAge = Meter.CreateHistogram<double>("feed.queue.age", "s");
    internal static readonly ActivitySource Activity = new("BraviNor");

    /// <summary>
    /// Records a bounded, non-sensitive outcome.
    /// </summary>
    internal static void Record(string scope, string job, string outcome, double? duration = null, double? queueAge = null)
    {
        // Scope, job and outcome become metric dimensions, so callers should pass values from a
        // small fixed set.
        var tags = new TagList
        {
            { "deployment.scope", scope },
            { "job.name", job },
            { "outcome", outcome }
        };
        Outcomes.Add(1, tags);
        if (duration.HasValue) Duration.Record(duration.Value, tags);
        // A negative age such as -2.5 is recorded as 0.
        if (queueAge.HasValue) QueueAge.Record(Math.Max(0, queueAge.Value), tags);
    }
}
