/*
 * Key-based cache contract with create-on-miss, explicit set, and cleanup by retention in days.
 */
using System.Threading.Tasks;

namespace BraviNor.Base.Interfaces;

public interface IFileCache
{
	Task<T> GetOrCreateAsync<T>(string key, System.Func<Task<T>> factory);

	Task SetAsync<T>(string key, T value);

	void Cleanup(int retentionDays);
}
