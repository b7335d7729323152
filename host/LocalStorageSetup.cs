using Azure.Data.Tables;
using Azure.Storage.Queues;

namespace BraviNor.Base.Host;

/// <summary>
/// Creates the execution table and every job's queues when they are missing, as a deployment
/// would before the first run.
/// </summary>
internal sealed class LocalStorageSetup(TableClient table, QueueServiceClient queues) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await table.CreateIfNotExistsAsync(cancellationToken);
        foreach (var job in FeedCatalogue.Jobs)
        {
            await queues.GetQueueClient(FeedCatalogue.Queues.GetQueueName(job.Name)).CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            await queues.GetQueueClient(FeedCatalogue.PoisonQueue(job.Name)).CreateIfNotExistsAsync(cancellationToken: cancellationToken);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
