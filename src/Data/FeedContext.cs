/*
 * Entity Framework Core context exposing only the Feed set; the protected constructor takes
 * non-generic options so subclasses can reuse it.
 */
using BraviNor.Base.Entities;
using Microsoft.EntityFrameworkCore;

namespace BraviNor.Base.Data
{
    public class FeedContext : DbContext
    {
        public FeedContext(DbContextOptions<FeedContext> options) : base(options)
        {
        }

        protected FeedContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Feed> Feed { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
        }
    }
}
