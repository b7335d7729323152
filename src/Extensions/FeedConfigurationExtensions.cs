using Azure.Core;
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;
using BraviNor.Base.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace BraviNor.Base.Extensions;

/// <summary>
/// Adds feed configuration providers to a worker host builder.
/// </summary>
public static class FeedConfigurationExtensions
{
    /// <summary>
    /// Loads Azure App Configuration for the selected feed jobs when an endpoint is configured.
    /// </summary>
    /// <param name="builder">The host builder being configured.</param>
    /// <param name="jobs">Jobs supported by the worker host.</param>
    /// <param name="useBlobs">Whether to use the blob-backed cache/audio changeset selectors.</param>
    /// <param name="credential">Optional credential; a default Azure credential is created when omitted.</param>
    /// <returns>The credential used for App Configuration and Key Vault references, or the given credential when no endpoint is configured.</returns>
    public static TokenCredential? LoadFeedJobConfiguration(
        this IHostApplicationBuilder builder,
        IReadOnlyList<FeedJobDefinition> jobs,
        bool useBlobs,
        TokenCredential? credential = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(jobs);

        // Without an endpoint no remote provider is added and the caller's credential is returned
        // unchanged, which may be null.
        var endpoint = builder.Configuration[ConfigurationKeys.APP_CONFIG_URI];

        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return credential;
        }

        // A relative or malformed endpoint throws here, during startup, before any provider is
        // registered.
        var endpointUri = new Uri(endpoint, UriKind.Absolute);
        // One credential is shared by App Configuration and the Key Vault reference resolver so
        // both authenticate the same way.
        var selectedCredential = credential ?? BaseServicesExtensions.CreateDefaultAzureCredential();
        IReadOnlyList<string> selectors = FeedConfigurationSelectors.ForJobs(jobs, useBlobs);

        builder.Configuration.AddAzureAppConfiguration(options =>
        {
            _ = options.Connect(endpointUri, selectedCredential);

            foreach (var selector in selectors)
            {
                _ = options.Select(selector);
            }

            _ = options.ConfigureKeyVault(keyVault => keyVault.SetCredential(selectedCredential));
        });

        // Added after the App Configuration provider, so this blank value wins for the endpoint
        // key; later checks of the key see it as unset.
        _ = builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            [ConfigurationKeys.APP_CONFIG_URI] = ""
        });

        return selectedCredential;
    }

    /// <summary>
    /// Fails the host before an operation starts when required local mappings or flags are missing.
    /// </summary>
    /// <param name="configuration">The configuration resolved for the host.</param>
    /// <param name="jobs">Jobs supported by the worker host.</param>
    public static void ValidateFeedWorkerConfiguration(this IConfiguration configuration, IEnumerable<FeedJobDefinition> jobs)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(jobs);

        var jobList = jobs.ToArray();

        // Keys shared by several jobs are reported once; a key counts as missing when absent,
        // empty or whitespace.
        string[] missingKeys = jobList
            .SelectMany(job => job.LocalConfigurationKeys)
            .Distinct(StringComparer.Ordinal)
            .Where(key => string.IsNullOrWhiteSpace(configuration[key]))
            .ToArray();

        if (missingKeys.Length > 0)
        {
            throw new InvalidOperationException($"Worker configuration is missing: {string.Join(", ", missingKeys)}.");
        }

        // An absent or false flag fails startup whenever any job needs blob storage.
        if (jobList.Any(job => job.RequiresBlobStorage)
            && !configuration.GetValue<bool>("FeedStorage:BlobsEnabled"))
        {
            throw new InvalidOperationException("This worker includes asset/cache jobs. Set FeedStorage__BlobsEnabled=true.");
        }
    }
}
