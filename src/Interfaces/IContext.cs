using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BraviNor.Base.Interfaces;

/// <summary>
/// The DbContext members that repositories use through a context interface.
/// </summary>
public interface IContext
{
	DatabaseFacade Database { get; }

	EntityEntry<TEntity> Update<TEntity>(TEntity entity) where TEntity : class;

	EntityEntry<TEntity> Remove<TEntity>(TEntity entity) where TEntity : class;

	Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
