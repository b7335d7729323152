/*
 * Database context contract that exposes Feed rows as an EF Core DbSet.
 */
using BraviNor.Base.Entities;

using Microsoft.EntityFrameworkCore;

namespace BraviNor.Base.Interfaces;

public interface IFeedsContext : IContext
{
	DbSet<Feed> Feeds { get; }
}
