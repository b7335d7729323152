/*
 * Registers the shared feed services as scoped, so each request or job scope gets its own
 * instances. Blob storage through AddAzureStorage is added only when a non-blank connection string
 * is given; with null or whitespace that step is skipped.
 */
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using BraviNor.Base.Storages;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Extensions
{
    public static class DefaultServicesExtensions
    {
        public static void AddDefaultServices(this IServiceCollection services, string blobStorageConnection = null)
        {
            // Registered as concrete types; CronjobExtensions resolves DownloaderInitializer
            // directly for its recurring jobs.
            services.AddScoped<DownloaderInitializer>();
            services.AddScoped<HomeFeeder>();
            services.AddScoped<ISharedStorage, SharedStorage>();
            services.AddScoped<IMediaDownloader, MediaDownloader>();
            services.AddScoped<IMediaDownloader, MediaDownloader>();
            services.AddScoped<IBlobStorage, BlobStorage>();
            services.AddScoped<ITeamsClient, TeamsClient>();
            services.AddScoped<IVitWebApiService, VitWebApiService>();

            if (!string.IsNullOrWhiteSpace(blobStorageConnection))
            {
                services.AddAzureStorage(blobStorageConnection);
            }
        }
    }
}
