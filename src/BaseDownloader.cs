/*
 * Abstract base that holds the storage, API service and mapper shared by concrete downloaders,
 * plus optional media and blob helpers and case-insensitive JSON options. Subclasses override
 * DownloadFeed to do the work for one feed.
 */
using AutoMapper;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Models;
using NLog;
using System.Text.Json;

namespace BraviNor.Base;

/// <summary>
/// Any service type can be supplied per downloader.
/// </summary>
public abstract class BaseDownloader<TBaseStorage, TApiService>
{
    private readonly ILogger _log = LogManager.GetCurrentClassLogger();
    protected readonly TBaseStorage Storage;
    protected readonly TApiService ApiService;
    protected readonly IMapper Mapper;
    protected readonly IMediaDownloader Media;
    protected readonly IBlobStorage Blob;
    protected readonly JsonSerializerOptions DefaultJsonSerializerOptions;

    /// <summary>
    /// Media and Blob are never assigned here, so they stay null for subclasses built through this
    /// constructor.
    /// </summary>
    public BaseDownloader(TBaseStorage storage, TApiService apiService, IMapper mapper)
    {
        Storage = storage;
        ApiService = apiService;
        Mapper = mapper;
        // Case-insensitive matching lets JSON property names bind to model properties whatever
        // their casing.
        DefaultJsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    public BaseDownloader(TBaseStorage storage, TApiService apiService, IMapper mapper, IMediaDownloader mediaDownloader, IBlobStorage blobStorage)
    {
        Storage = storage;
        ApiService = apiService;
        Mapper = mapper;
        Media = mediaDownloader;
        Blob = blobStorage;
        DefaultJsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Does nothing and returns an already completed task, so a subclass that doesn't override it
    /// downloads nothing for the feed.
    /// </summary>
    public virtual Task DownloadFeed(Feed feed)
    {
        return Task.CompletedTask;
    }
}
