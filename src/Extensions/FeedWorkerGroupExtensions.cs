/*
 * Registers a named group of queue jobs and the hosted worker that runs them, with the group built
 * by a callback the caller supplies. Options are read from the FeedWorker configuration section,
 * default when that section is absent, and are validated before they are registered. Each job type
 * is registered as scoped, alongside a scoped message processor.
 */
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BraviNor.Base.Extensions;

public static class FeedWorkerGroupExtensions
{
    public static IServiceCollection AddFeedQueueWorkerGroup(
        this IServiceCollection services,
        IConfiguration configuration,
        string groupName,
        Action<FeedWorkerGroupBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // An earlier FeedWorkerJob or FeedWorkerGroup registration makes this throw, so a host
        // holds at most one.
        if (services.Any(x => x.ServiceType == typeof(FeedWorkerJob) || x.ServiceType == typeof(FeedWorkerGroup)))
        {
            throw new InvalidOperationException("Only one worker or worker group may be registered per host.");
        }

        var builder = new FeedWorkerGroupBuilder(configuration);
        configure(builder);
        var group = builder.Build(groupName);
        var options = configuration.GetSection("FeedWorker").Get<FeedWorkerOptions>() ?? new FeedWorkerOptions();
        options.Validate();
        services.AddSingleton(group);
        services.AddSingleton(options);
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton(FeedTelemetry.Activity);
        services.AddSingleton<IFeedQueueTransportFactory, FeedQueueTransportFactory>();
        services.AddScoped<FeedMessageProcessor>();
        foreach (var processor in group.Jobs)
        {
            // Each job is registered as scoped under its own concrete type.
            services.AddScoped(processor.Job.JobType);
        }

        services.AddHostedService<FeedQueueGroupWorker>();
        return services;
    }
}
