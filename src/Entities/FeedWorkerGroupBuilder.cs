/*
 * Validates and records job registrations for one worker group. Each Add call checks both queue
 * names, reads the job type's JobAttribute, normalizes its name, resolves a timeout and appends a
 * binding that carries the enabled flag. Build(name) then wraps the accumulated list into a
 * FeedWorkerGroup. Configuration is held only to supply the fallback timeout.
 */
using BraviNor.Base.Attributes;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.Configuration;
using System.Reflection;

namespace BraviNor.Base.Entities;

/// <summary>
/// Collects the jobs of a worker group, each bound to a queue/poison-queue pair.
/// </summary>
public sealed class FeedWorkerGroupBuilder
{
    private readonly IConfiguration configuration;
    private readonly List<FeedWorkerBinding> jobs = [];
    internal FeedWorkerGroupBuilder(IConfiguration configuration) => this.configuration = configuration;

    /// <summary>
    /// Adds a concrete job whose lowercase JobAttribute name is dispatched through its paired queues.
    /// </summary>
    public FeedWorkerGroupBuilder Add<TJob>(string queueName, string poisonQueueName,
        bool allowParallelExecutions = false, bool enabled = true) where TJob : class, IJob
    {
        ValidateQueue(queueName);
        ValidateQueue(poisonQueueName);
        var attribute = typeof(TJob).GetCustomAttribute<JobAttribute>() ??
            throw new InvalidOperationException("The worker job must have a JobAttribute.");
        if (typeof(TJob).IsAbstract) throw new InvalidOperationException("Worker jobs must be concrete.");
        // The name is trimmed and lowercased before the blank check, so " Sync " becomes "sync"
        // and an all-space name is rejected by the next line.
        var name = attribute.Name.Trim().ToLowerInvariant();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A zero Timeout on the attribute means unset; it falls back to DEFAULT_JOB_TIMEOUT
        // minutes from configuration, or 60 minutes if that key is absent.
        var timeout = attribute.Timeout == default
            ? TimeSpan.FromMinutes(configuration.GetValue<int?>("DEFAULT_JOB_TIMEOUT") ?? 60)
            : attribute.Timeout;
        // A configured value of 0 or below yields a non-positive timeout and is rejected here.
        if (timeout <= TimeSpan.Zero) throw new InvalidOperationException("The job timeout must be positive.");
        jobs.Add(new FeedWorkerBinding(new FeedWorkerJob(name, typeof(TJob), timeout)
        {
            AllowParallelExecutions = allowParallelExecutions
        }, queueName, poisonQueueName, enabled));
        return this;
    }

    internal FeedWorkerGroup Build(string name) => new(name, jobs);
    internal static void ValidateQueue(string? name)
    {
        // Names must be 3 to 63 characters of lowercase letters, digits and hyphens, start and end
        // with a letter or digit, and have no "--"; "feed-jobs" passes, while "Feed" or "a--b"
        // fail.
        if (name is null || name.Length is < 3 or > 63 || !char.IsAsciiLetterOrDigit(name[0]) ||
            !char.IsAsciiLetterOrDigit(name[^1]) || name.Contains("--", StringComparison.Ordinal) ||
            name.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
            throw new ArgumentException("Queue names must be valid lowercase Azure Storage queue names.", nameof(name));
    }
}
