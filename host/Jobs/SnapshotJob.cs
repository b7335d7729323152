/*
 * Uploads text to a blob named in the feed's arguments, into the container that SnapshotModule
 * resolves from Snapshot:Container, or "snapshots" when that setting is absent.
 */
using Azure.Storage.Blobs;
using BraviNor.Base.Attributes;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;

namespace BraviNor.Base.Host.Jobs;

/// <summary>Writes "&lt;blob name&gt;=&lt;text&gt;" from its feed's arguments to the snapshot container.</summary>
[Job("snapshot", "0 * * * *")]
public sealed class SnapshotJob(BlobContainerClient container, ILogger<SnapshotJob> logger) : IJob
{
    public async Task Execute(string arguments, CancellationToken cancellationToken)
    {
        var separator = arguments.IndexOf('=');
        // Both a missing '=' (-1) and an empty blob name (0) are rejected. For "a/b.txt=x=1", the
        // blob a/b.txt receives "x=1", because only the first '=' splits.
        if (separator <= 0)
        {
            throw new ArgumentException("Snapshot arguments must be '<blob name>=<text>'.");
        }
        var blob = container.GetBlobClient(arguments[..separator]);
        // The container is created on each run if it is missing. With overwrite: true, an existing
        // blob is replaced.
        await container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
        await blob.UploadAsync(BinaryData.FromString(arguments[(separator + 1)..]), overwrite: true, cancellationToken);
        logger.LogInformation("Wrote {BlobName} to {Container}.", blob.Name, container.Name);
    }
}

/// <summary>The snapshot job's container, from Snapshot:Container on the host's blob service.</summary>
public sealed class SnapshotModule : IFeedConfiguration
{
    public void Configure(IServiceCollection services, IConfiguration configuration, BaseServiceOptions options) =>
        services.AddSingleton(provider => provider.GetRequiredService<BlobServiceClient>()
            .GetBlobContainerClient(configuration["Snapshot:Container"] ?? "snapshots"));
}
