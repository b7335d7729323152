/*
 * Sets up a host that runs feed imports in the background. AddBaseBackgroundServices builds one
 * BaseServiceOptions from configuration and an optional caller callback, then turns off web-only
 * features and resolves the database connection string. It then registers data contexts,
 * repositories, a queue client, scheduling, Teams webhook clients, AutoMapper and telemetry, and
 * finally lets each feed configuration add its own services. The credential chosen at the start is
 * shared by App Configuration, the development database suffix lookup, the queue client and
 * scheduling. AddFeedQueueWorker is called separately and allows only one queue-driven job per
 * host.
 */
namespace BraviNor.Base.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Azure.Core;
using Azure.Storage.Queues;
using AutoMapper;
using AutoMapper.EquivalencyExpression;
using BraviNor.Base.Constants;
using BraviNor.Base.Data;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Repositories;
using BraviNor.Base.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Azure.Monitor.OpenTelemetry.Exporter;

public static class BaseBackgroundServicesExtensions
{
  /// <summary>Adds the complete background-service feed import host configuration.</summary>
  /// <typeparam name="TContext">The application's EF Core context.</typeparam>
  /// <param name="builder">The host builder.</param>
  /// <param name="feedConfigurations">The feed configurations to register.</param>
  /// <param name="configureOptions">An optional callback for service options.</param>
  /// <param name="credential">An optional token credential.</param>
  public static IHostApplicationBuilder AddBaseBackgroundServices<TContext>(
    this IHostApplicationBuilder builder,
    IEnumerable<IFeedConfiguration> feedConfigurations,
    Action<BaseServiceOptions>? configureOptions = null,
    TokenCredential? credential = null
  ) where TContext : DbContext
  {
    // When no credential is passed, a default one is created, so the later `credential!` uses are
    // not null.
    if (credential == null)
    {
      credential = BaseServicesExtensions.CreateDefaultAzureCredential();
    }

    // App Configuration is added before the options read configuration, so values it supplies can
    // feed them.
    if (!string.IsNullOrWhiteSpace(builder.Configuration[ConfigurationKeys.APP_CONFIG_URI]))
    {
      builder.AddAzureAppConfiguration(credential);
    }

    var options = new BaseServiceOptions
    {
      ConnectionString = builder.Configuration[ConfigurationKeys.APPLICATIONDB_CONNECTION_STRING],
      PathBase = builder.Configuration[ConfigurationKeys.PATH_BASE] ?? "",
      MigrationAssembly = typeof(TContext).Assembly.FullName,
      ContentRootPath = builder.Environment.ContentRootPath,
    };

    // The callback runs after the defaults are set, so it can override them. The two assignments
    // below run after it, so authentication and response compression are always off whatever the
    // callback sets.
    configureOptions?.Invoke(options);

    options.UseAuthentication = false;
    options.UseResponseCompression = false;

    // An in-memory database skips this check. Otherwise an empty or whitespace connection string
    // stops startup.
    if (!options.UseInMemoryDatabase && string.IsNullOrWhiteSpace(options.ConnectionString))
    {
      throw new InvalidOperationException("An explicit SQL connection is required for a background host.");
    }

    // Outside production, a "{DbSuffix}" placeholder (matched ignoring case) is replaced with a
    // suffix taken from a Graph-scoped token. For example, "Database=Feeds{DbSuffix}" becomes
    // "Database=Feeds" plus that suffix. In production the placeholder is left as it is.
    if (!options.UseInMemoryDatabase && !builder.Environment.IsProduction())
    {
      if (options.ConnectionString?.Contains("{DbSuffix}", StringComparison.InvariantCultureIgnoreCase) == true)
      {
        // The token is fetched synchronously while the host is being built, so a failed token
        // request ends startup here.
        var token = credential!.GetToken(new(["https://graph.microsoft.com/.default"]), default);
        var suffix = BaseServicesExtensions.GetDbSuffix(token);
        options.ConnectionString = options.ConnectionString.Replace("{DbSuffix}", suffix, StringComparison.InvariantCultureIgnoreCase);
      }
    }

    // The instance registered here is the same object changed above, so every consumer sees the
    // final values.
    builder.Services.AddSingleton(options);
    builder.Services.AddLogging(builder.Configuration, "Background");
    // TryAdd keeps any existing registration. AddFeedQueueWorker makes the same call, so the
    // second of the two calls adds nothing.
    builder.Services.TryAddSingleton(FeedTelemetry.Activity);
    builder.AddTelemetry();

    builder.Services.AddApplicationContext<FeedsContext>(options);
    builder.Services.AddApplicationContext<TContext>(options);
    // FeedsContext is registered a second time, behind the IFeedsContext interface.
    builder.Services.AddApplicationContext<IFeedsContext, FeedsContext>(options);
    builder.Services.AddScoped<IFeedsRepository, FeedsRepository>();
    builder.Services.AddScoped<IJobRunner, JobRunner>();
    builder.Services.AddSingleton<IJobOwnership, JobOwnership>();

    // The endpoint is checked now, at registration. The client factory below runs only when the
    // client is first resolved.
    var queueEndpoint = builder.Configuration[ConfigurationKeys.QUEUE_STORAGE_URI];
    if (string.IsNullOrWhiteSpace(queueEndpoint))
    {
      throw new InvalidOperationException("QUEUE_STORAGE_URI is required for a background host.");
    }

    builder.Services.AddSingleton(_ =>
    {
      // An absolute URI is used as a service endpoint and authenticated with the shared
      // credential. Any other value, such as a connection string, goes to the string constructor
      // without the credential. Both branches set the same message encoding.
      if (Uri.TryCreate(queueEndpoint, UriKind.Absolute, out var queueUri))
      {
        return new QueueServiceClient(queueUri, credential, new()
        {
          MessageEncoding = QueueMessageEncoding.None,
        });
      }

      return new QueueServiceClient(queueEndpoint, new()
      {
        MessageEncoding = QueueMessageEncoding.None,
      });
    });
    builder.Services.AddScoped<IFeedExecutionPublisher, FeedExecutionPublisher>();
    builder.Services.AddFeedScheduling(
      builder.Configuration,
      credential,
      options.ExecutionQueues
    );

    // This key is only checked for presence here, and it is read by its literal name.
    if (string.IsNullOrWhiteSpace(builder.Configuration["TABLE_STORAGE_URI"]))
    {
      throw new InvalidOperationException("TABLE_STORAGE_URI is required for execution coordination.");
    }

    // The webhook URL is read when a typed client is created, not at registration. A missing value
    // therefore throws on first use of the client rather than at startup. Both clients use the
    // same endpoint and a 30-second timeout.
    builder.Services.AddHttpClient<ITeamsClient, BackgroundTeamsClient>(client =>
    {
      var endpoint = builder.Configuration[ConfigurationKeys.TEAMS_WEBHOOK_URL];
      if (string.IsNullOrWhiteSpace(endpoint))
      {
        throw new InvalidOperationException("TEAMS_WEBHOOK_URL must be configured.");
      }

      client.BaseAddress = new(endpoint);
      client.Timeout = TimeSpan.FromSeconds(30);
    });
    builder.Services.AddHttpClient<IFeedFailureNotifier, FeedFailureNotifier>(client =>
    {
      var endpoint = builder.Configuration[ConfigurationKeys.TEAMS_WEBHOOK_URL];
      if (string.IsNullOrWhiteSpace(endpoint))
      {
        throw new InvalidOperationException("TEAMS_WEBHOOK_URL must be configured.");
      }

      client.BaseAddress = new(endpoint);
      client.Timeout = TimeSpan.FromSeconds(30);
    });

    // Profiles are scanned in both assemblies. Collection mappers let collections be mapped by
    // equivalency.
    builder.Services.AddAutoMapper(cfg => cfg.AddCollectionMappers(), typeof(Feed).Assembly, typeof(TContext).Assembly);

    // Feed configurations run last, so they see all the base registrations and the final options.
    foreach (var configuration in feedConfigurations)
    {
      configuration.Configure(builder.Services, builder.Configuration, options);
    }

    return builder;
  }

  /// <summary>
  /// Registers the worker with parallel executions turned off.
  /// </summary>
  public static IServiceCollection AddFeedQueueWorker<TJob>(
    this IServiceCollection services,
    IConfiguration configuration
  ) where TJob : class, IJob =>
    services.AddFeedQueueWorker<TJob>(configuration, false);

  public static IServiceCollection AddFeedQueueWorker<TJob>(
    this IServiceCollection services,
    IConfiguration configuration,
    bool allowParallelExecutions
  ) where TJob : class, IJob
  {
    // A second call throws. A FeedWorkerGroup registered by other code also blocks this one.
    if (services.Any(service => service.ServiceType == typeof(FeedWorkerJob) || service.ServiceType == typeof(FeedWorkerGroup)))
    {
      throw new InvalidOperationException("Only one queue import type may be registered per host.");
    }

    var attribute = typeof(TJob).GetCustomAttribute<Attributes.JobAttribute>()
      ?? throw new InvalidOperationException("The worker job must have a JobAttribute.");
    if (typeof(TJob).IsAbstract)
    {
      throw new InvalidOperationException("Worker jobs must be concrete.");
    }

    // A zero attribute Timeout falls back to DEFAULT_JOB_TIMEOUT in minutes, or 60 when that key
    // is unset. For example, DEFAULT_JOB_TIMEOUT=15 gives 15 minutes. A zero or negative result
    // from either source fails the check below.
    var timeout = attribute.Timeout == default
      ? TimeSpan.FromMinutes(configuration.GetValue<int?>("DEFAULT_JOB_TIMEOUT") ?? 60)
      : attribute.Timeout;
    if (timeout <= TimeSpan.Zero)
    {
      throw new InvalidOperationException("The job timeout must be positive.");
    }

    // A missing FeedWorker section falls back to default options. They are validated before
    // registration.
    var options = configuration.GetSection("FeedWorker").Get<FeedWorkerOptions>() ?? new FeedWorkerOptions();
    options.Validate();
    services.AddSingleton(options);
    // The job name is lowercased, so "ProductFeed" is registered as "productfeed".
    services.AddSingleton(new FeedWorkerJob(attribute.Name.ToLowerInvariant(), typeof(TJob), timeout)
    {
      AllowParallelExecutions = allowParallelExecutions,
    });

    // For parallel execution, a group is built from the execution and poison queue names in
    // configuration and registered under the same lowercased name.
    if (allowParallelExecutions)
    {
      var groupBuilder = new FeedWorkerGroupBuilder(configuration);
      groupBuilder.Add<TJob>(configuration["FEED_EXECUTION_QUEUE_NAME"], configuration["FEED_EXECUTION_POISON_QUEUE_NAME"], true, true);
      services.AddSingleton(groupBuilder.Build(attribute.Name.ToLowerInvariant()));
    }
    // TryAdd keeps any TimeProvider already registered, such as one added in tests.
    services.TryAddSingleton(TimeProvider.System);
    services.TryAddSingleton(FeedTelemetry.Activity);
    services.AddSingleton<IFeedQueueTransport, FeedQueueTransport>();
    services.AddScoped<FeedMessageProcessor>();
    services.AddHostedService<FeedQueueWorker>();
    return services;
  }

  /// <summary>
  /// Traces come from the "BraviNor" source and from outgoing HTTP calls, and metrics come from the
  /// "BraviNor.Feeds" meter. The OTLP exporter is added when its endpoint is set, and Azure Monitor
  /// when a connection string is set. These are independent, so both, one or neither may be active.
  /// </summary>
  private static void AddTelemetry(this IHostApplicationBuilder builder)
  {
    var connection = builder.Configuration["APPLICATIONINSIGHTS_CONNECTION_STRING"];
    var useOtlp = !string.IsNullOrWhiteSpace(builder.Configuration["OTEL_EXPORTER_OTLP_ENDPOINT"]);
    builder.Services.AddOpenTelemetry()
      .WithTracing(trace =>
      {
        trace
          .AddSource("BraviNor")
          .AddHttpClientInstrumentation();

        if (useOtlp)
        {
          trace.AddOtlpExporter();
        }

        if (!string.IsNullOrWhiteSpace(connection))
        {
          trace.AddAzureMonitorTraceExporter(export => export.ConnectionString = connection);
        }
      })
      .WithMetrics(metrics =>
      {
        metrics.AddMeter("BraviNor.Feeds");

        if (useOtlp)
        {
          metrics.AddOtlpExporter();
        }

        if (!string.IsNullOrWhiteSpace(connection))
        {
          metrics.AddAzureMonitorMetricExporter(export => export.ConnectionString = connection);
        }
      });
  }
}
