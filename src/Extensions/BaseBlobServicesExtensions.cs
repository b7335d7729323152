using Azure.Core.Extensions;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Extensions;

/// <summary>
/// Extensions to add blob services to a <see cref="IBuilder"/>
/// </summary>
public static class BaseBlobServicesExtensions
{
}
