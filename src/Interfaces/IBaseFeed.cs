/*
 * Contract for a feed source: validate arguments, report its name, fetch a FeedResponse.
 */
using BraviNor.Base.Models;

namespace BraviNor.Base.Interfaces
{
    public interface IBaseFeed
    {
        Task<FeedResponse> GetFeed();
        bool ValidateArguments();
        string GetFeederName();
    }
}
