/*
 * Contract for downloading the content of a single Feed entity.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces
{
    public interface IFeedDownloader
    {
        Task DownloadFeed(Feed feed);
    }
}
