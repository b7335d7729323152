using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BraviNor.Base.Extensions;

/// <summary>
/// Runs a host owned by a single scheduled publisher.
/// </summary>
public static class FeedPublisherHostExtensions
{
    /// <summary>
    /// Publishes one scheduling cycle for the requested job and stops the host.
    /// </summary>
    /// <param name="host">The scoped publisher host.</param>
    /// <param name="jobName">Configured job name, such as <c>curated-cache</c>.</param>
    /// <param name="cancellationToken">Cancellation from the bounded publisher entrypoint.</param>
    public static async Task RunFeedPublisherAsync(
        this IHost host,
        string jobName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);

        // Records whether the publish step threw, so a stop failure never hides that exception.
        var operationFailed = false;

        try
        {
            await host.StartAsync(cancellationToken);

            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // Publishing stops on either caller cancellation or host shutdown.
            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                lifetime.ApplicationStopping);

            await using var scope = host.Services.CreateAsyncScope();
            var scheduler = scope.ServiceProvider.GetRequiredService<Interfaces.IFeedSchedulingService>();
            // The timestamp is taken once, after startup, so the whole cycle judges due work
            // against one instant.
            _ = await scheduler.PublishDueAsync(jobName, DateTimeOffset.UtcNow, stopping.Token);
        }
        catch
        {
            operationFailed = true;
            throw;
        }
        finally
        {
            try
            {
                // Stop always runs, even when the caller's token is already cancelled, so shutdown
                // is not skipped.
                await host.StopAsync(CancellationToken.None);
            }
            catch (Exception ex) when (operationFailed)
            {
                // Preserve the operation exception that actually failed the run.
                host.Services.GetService<ILoggerFactory>()?
                    .CreateLogger(nameof(FeedPublisherHostExtensions))
                    .LogError(ex, "Failed to stop publisher host for {JobName}", jobName);
            }
        }
    }
}
