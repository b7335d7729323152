/*
 * Registers a single BlobServiceClient singleton, built from either a storage endpoint with a
 * token credential or a connection string. When both are configured, the endpoint wins. When
 * neither is set, registration fails at startup with InvalidOperationException rather than on
 * first use. The client itself is built by the DI factory only when it is first resolved.
 */
using Azure.Core;
using Azure.Storage.Blobs;
using BraviNor.Base.Constants;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BraviNor.Base.Extensions;

/// <summary>
/// Extensions to add blob services to a <see cref="IHostApplicationBuilder"/>
/// </summary>
public static class BaseBlobServicesExtensions
{
    /// <summary>
    /// Registers a <see cref="BlobServiceClient"/> for BLOB_STORAGE_URI with the credential, or for
    /// BLOB_STORAGE_CONNECTION_STRING.
    /// </summary>
    public static IHostApplicationBuilder AddBaseBlobServices(this IHostApplicationBuilder builder, TokenCredential? credential)
    {
        var endpoint = builder.Configuration[ConfigurationKeys.BLOB_STORAGE_URI];
        var connectionString = builder.Configuration["BLOB_STORAGE_CONNECTION_STRING"];
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            // UriKind.Absolute makes a relative or malformed value throw during registration.
            var endpointUri = new Uri(endpoint, UriKind.Absolute);
            // The default credential is created inside the factory, and only when no credential
            // was passed in.
            builder.Services.AddSingleton(_ => new BlobServiceClient(
                endpointUri, credential ?? BaseServicesExtensions.CreateDefaultAzureCredential()));
        }
        else if (!string.IsNullOrWhiteSpace(connectionString))
        {
            builder.Services.AddSingleton(_ => new BlobServiceClient(connectionString));
        }
        else
        {
            throw new InvalidOperationException(
                "Blob storage needs BLOB_STORAGE_URI or BLOB_STORAGE_CONNECTION_STRING.");
        }

        return builder;
    }
}
