/*
 * Registers feed-execution scheduling services from configuration, and registers nothing when no
 * queue map, table endpoint or table name is given. Once any of those is present, all table and
 * queue settings become required. A single TableFeedExecutionStore instance backs every store
 * interface, so data written through one interface is seen through the others. Passing a queue map
 * also registers the initial-import signal, publisher and background worker.
 */
using Azure.Core;
using Azure.Data.Tables;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BraviNor.Base.Extensions;

public static class FeedSchedulingExtensions
{
    public static IServiceCollection AddFeedScheduling(
        this IServiceCollection services,
        IConfiguration configuration,
        TokenCredential credential) => AddFeedScheduling(services, configuration, credential, null);

    public static IServiceCollection AddFeedScheduling(
        this IServiceCollection services,
        IConfiguration configuration,
        TokenCredential credential,
        FeedExecutionQueueMap? queueMap)
    {
        var tableEndpoint = configuration["TABLE_STORAGE_URI"];
        var tableName = configuration["FEED_EXECUTION_TABLE_NAME"];
        // A host with none of these three inputs skips feed scheduling instead of failing.
        if (queueMap is null && string.IsNullOrWhiteSpace(tableEndpoint) && string.IsNullOrWhiteSpace(tableName))
        {
            return services;
        }

        // A queue map takes the place of the queue-name setting, so FEED_EXECUTION_QUEUE_NAME is
        // needed only without one.
        var hasQueueName = queueMap is not null ||
                           !string.IsNullOrWhiteSpace(configuration["FEED_EXECUTION_QUEUE_NAME"]);
        // A partial setup, such as a table name with no QUEUE_STORAGE_URI, fails at startup.
        if (string.IsNullOrWhiteSpace(tableEndpoint) ||
            string.IsNullOrWhiteSpace(tableName) ||
            string.IsNullOrWhiteSpace(configuration["QUEUE_STORAGE_URI"]) ||
            !hasQueueName)
        {
            throw new InvalidOperationException("Queue and execution-table settings must all be configured.");
        }

        if (queueMap is not null)
        {
            services.AddSingleton(queueMap);
            // Pending initial imports are published to the mapped queues.
            services.AddSingleton<FeedInitialImportSignal>();
            services.AddScoped<FeedInitialImportPublisher>();
            services.AddHostedService<FeedInitialImportWorker>();
        }

        // An absolute URI is used with the credential; any other value is passed as a connection
        // string, and the credential is then not used.
        services.AddSingleton(_ => Uri.TryCreate(tableEndpoint, UriKind.Absolute, out var endpoint)
            ? new TableClient(endpoint, tableName, credential)
            : new TableClient(tableEndpoint, tableName));
        // TryAdd keeps any TimeProvider that the host registered earlier.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<TableFeedExecutionStore>();
        // Each interface resolves to the one concrete singleton rather than creating its own
        // store.
        services.AddSingleton<IFeedExecutionStore>(sp => sp.GetRequiredService<TableFeedExecutionStore>());
        services.AddSingleton<IFeedExecutionStatusStore>(sp => sp.GetRequiredService<TableFeedExecutionStore>());
        services.AddSingleton<IFeedExecutionQueryStore>(sp => sp.GetRequiredService<TableFeedExecutionStore>());
        services.AddSingleton<IFeedProcessingStore>(sp => sp.GetRequiredService<TableFeedExecutionStore>());
        services.AddScoped<IFeedSchedulingService, FeedSchedulingService>();
        services.AddSingleton<IFeedPoisonReviewStore>(sp => sp.GetRequiredService<TableFeedExecutionStore>());
        services.AddScoped<IFeedPoisonReviewService, FeedPoisonReviewService>();
        return services;
    }
}
