/*
 * Generic entity contract built on EF Core change tracking. AddOrUpdate and Remove return the
 * EntityEntry, and SaveChangesAsync returns an int.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace BraviNor.Base.Interfaces;

public interface IRepository
{
	EntityEntry<TEntity> AddOrUpdate<TEntity>(TEntity entity) where TEntity : class;

	EntityEntry<TEntity> Remove<TEntity>(TEntity entity) where TEntity : class;
	Task<int> SaveChangesAsync(CancellationToken cancellationToken);
}
