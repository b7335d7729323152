using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BraviNor.Base.Data
{
    public class FeedsContext : FeedContext, IFeedsContext
    {
        public FeedsContext(DbContextOptions<FeedsContext> options) : base(options)
        {
        }

        /// <summary>
        /// Explicit, so EF Core maps the feeds once, through FeedContext.Feed.
        /// </summary>
        DbSet<Feed> IFeedsContext.Feeds => Feed;
    }
}
