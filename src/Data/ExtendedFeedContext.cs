/*
 * Entity Framework Core context for the Feed set plus the touch-config application and config
 * sets; the empty OnModelCreating leaves mapping to conventions and entity attributes.
 */
using BraviNor.Base.Models;
using BraviNor.Base.Models.TouchConfig;
using Microsoft.EntityFrameworkCore;

namespace BraviNor.Base.Data
{
    public class ExtendedFeedContext : DbContext
    {
        public ExtendedFeedContext(DbContextOptions<ExtendedFeedContext> options) : base(options)
        {
        }

        /// <summary>
        /// Takes non-generic options so a derived context can pass its own options type.
        /// </summary>
        protected ExtendedFeedContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Feed> Feed { get; set; }

        public DbSet<TouchConfigApplication> TouchConfigApplications { get; set; }
        public DbSet<TouchConfig> TouchConfigs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
        }
    }
}
