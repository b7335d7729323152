namespace BraviNor.Base.Extensions;

using System;
using System.Text;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using OpenTelemetry;
using OpenTelemetry.Logs;
using Sentry;

public static class BaseServicesExtensions
{
  /// <summary>Token claims tried in order for the per-developer database suffix.</summary>
  private static readonly string[] UserClaims = ["upn", "preferred_username", "unique_name", "email"];

  public static TokenCredential CreateDefaultAzureCredential() => new DefaultAzureCredential();

  /// <summary>
  /// Derives the database suffix for the {DbSuffix} placeholder from the signed-in developer's
  /// token: the user name before the '@', lower-cased, letters and digits only.
  /// </summary>
  public static string GetDbSuffix(AccessToken token)
  {
    var parts = token.Token?.Split('.') ?? [];
    if (parts.Length < 2)
    {
      throw new InvalidOperationException("The access token is not a JWT.");
    }

    // JWT segments are base64url without padding.
    var payload = parts[1].Replace('-', '+').Replace('_', '/');
    payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
    using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
    foreach (var claim in UserClaims)
    {
      if (claims.RootElement.TryGetProperty(claim, out var value) && value.ValueKind == JsonValueKind.String)
      {
        var user = value.GetString()!.Split('@')[0];
        var suffix = new string(user.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        if (suffix.Length > 0)
        {
          return suffix;
        }
      }
    }

    throw new InvalidOperationException("The access token names no user for the {DbSuffix} placeholder.");
  }

  /// <summary>Loads Azure App Configuration, with Key Vault references, from APP_CONFIG_URI.</summary>
  public static IHostApplicationBuilder AddAzureAppConfiguration(this IHostApplicationBuilder builder, TokenCredential credential)
  {
    var endpoint = new Uri(builder.Configuration[ConfigurationKeys.APP_CONFIG_URI]!, UriKind.Absolute);
    builder.Configuration.AddAzureAppConfiguration(options => options
      .Connect(endpoint, credential)
      .ConfigureKeyVault(keyVault => keyVault.SetCredential(credential)));
    return builder;
  }

  /// <summary>
  /// Sends every log of the host through the redacting <see cref="FeedLoggerFactory"/>: console
  /// output with redacted exceptions, Sentry when Sentry:Dsn is set and OpenTelemetry logs when
  /// OTEL_EXPORTER_OTLP_ENDPOINT is set.
  /// </summary>
  public static IServiceCollection AddLogging(this IServiceCollection services, IConfiguration configuration, string component)
  {
    var redactor = new FeedLogRedactor(FeedLogSecretValues.Read(configuration));
    var context = new FeedLogContext(
      configuration["FeedLogging:Project"] ?? configuration[HostDefaults.ApplicationKey] ?? "BraviNor",
      configuration[HostDefaults.EnvironmentKey] ?? Environments.Production,
      component);
    var dsn = configuration["Sentry:Dsn"];
    FeedLogFlusher? flusher = null;

    services.AddLogging(logging =>
    {
      logging.ClearProviders();
      // Logs go to stderr, so stdout carries only a command's own output, such as review JSON.
      logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace);

      if (!string.IsNullOrWhiteSpace(dsn))
      {
        var eventFilter = new FeedSentryEventFilter(redactor);
        var logFilter = new FeedSentryLogFilter(redactor);
        logging.AddSentry(options =>
        {
          options.Dsn = dsn;
          options.EnableLogs = true;
          options.SetBeforeSend((sentryEvent, _) => eventFilter.Filter(sentryEvent));
          options.SetBeforeSendLog(logFilter.Filter);
        });
        flusher = new FeedLogFlusher(timeout => SentrySdk.FlushAsync(timeout));
      }

      if (!string.IsNullOrWhiteSpace(configuration["OTEL_EXPORTER_OTLP_ENDPOINT"]))
      {
        // The redacting processor comes before the exporter, so only redacted attributes leave.
        logging.AddOpenTelemetry(otel => otel
          .AddProcessor(new FeedExceptionLogProcessor(redactor))
          .AddOtlpExporter());
      }
    });

    // The console's own formatters are wrapped, so an exception is printed redacted.
    foreach (var formatter in services.Where(service => service.ServiceType == typeof(ConsoleFormatter)).ToArray())
    {
      services.Remove(formatter);
      services.AddSingleton<ConsoleFormatter>(provider => new FeedConsoleFormatter(
        (ConsoleFormatter)ActivatorUtilities.CreateInstance(provider, formatter.ImplementationType!), redactor));
    }

    services.Replace(ServiceDescriptor.Singleton<ILoggerFactory>(provider => new FeedLoggerFactory(
      new LoggerFactory(
        provider.GetServices<ILoggerProvider>(),
        provider.GetRequiredService<IOptionsMonitor<LoggerFilterOptions>>(),
        provider.GetService<IOptions<LoggerFactoryOptions>>()),
      redactor,
      context,
      flusher)));
    return services;
  }

  public static IServiceCollection AddApplicationContext<TContext>(this IServiceCollection services, BaseServiceOptions options)
    where TContext : DbContext =>
    services.AddDbContext<TContext>(database => UseDatabase(database, options));

  public static IServiceCollection AddApplicationContext<TService, TImplementation>(this IServiceCollection services, BaseServiceOptions options)
    where TService : class
    where TImplementation : DbContext, TService =>
    services.AddDbContext<TService, TImplementation>(database => UseDatabase(database, options));

  private static void UseDatabase(DbContextOptionsBuilder database, BaseServiceOptions options)
  {
    if (options.UseInMemoryDatabase)
    {
      database.UseInMemoryDatabase("BraviNor");
      return;
    }

    database.UseSqlServer(options.ConnectionString, sql => sql.MigrationsAssembly(options.MigrationAssembly));
  }
}
