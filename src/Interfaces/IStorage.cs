/*
 * Declares two storage contracts: a generic repository over class entities, filtered by LINQ
 * expression trees, and a touch-config storage for applications, per-player configs and their
 * settings. The usings sit after the file-scoped namespace, so Models.TouchConfig resolves inside
 * BraviNor.Base.
 */
namespace BraviNor.Base.Interfaces;

using System.Linq.Expressions;
using BraviNor.Base.Models;
using Models.TouchConfig;

/// <summary>
/// Get is annotated to return null when no entity matches; Update and Remove return no task, unlike
/// Add and SaveChanges.
/// </summary>
public interface IStorage<T> where T : class
{
    Task<List<T>> GetAll(Expression<Func<T, bool>> expression);
    Task<T?> Get(Expression<Func<T, bool>> expression);
    Task Add(T entity);
    void Update(T updatedEntity);
    void Remove(T entity);
    Task<int> SaveChanges();
}

public interface ITouchConfigStorage
{
    Task<List<TouchConfigApplication>?> GetTouchConfigApplications();
    Task<List<TouchConfig>?> GetPlayerConfigs(string query, TouchConfigStatus? status = null, bool? updateStarted = null);
    Task<TouchConfig?> GetPlayerConfig(string playerName, bool includeValues);
    Task AddPlayerConfig(TouchConfig config);
    Task UpdatePlayerConfig(TouchConfig config);
    Task RemoveTouchConfigSetting(TouchConfigSetting setting);
}
