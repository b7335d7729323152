using BraviNor.Base.Models;

namespace BraviNor.Base.Interfaces
{
    public interface IFeedDownloader
    {
        Task DownloadFeed(Feed feed);
    }
}
