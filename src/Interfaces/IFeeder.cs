/*
 * Feed source contract that returns an untyped object and offers an argument check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BraviNor.Base.Interfaces;

public interface IFeeder
{
	public Task<object> GetFeed(CancellationToken cancellationToken);

	public void ValidateArguments();
}
