/*
 * Finds feeds to update for an API name and records a feed's last fetch by id.
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Interfaces
{
    public interface ISharedStorage
    {
        Task<List<Feed>> GetFeedsToUpdate(string apiName);
        Task UpdateLastFetched(int id);
    }
}
