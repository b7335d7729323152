/*
 * Job contract: run with an argument string, cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BraviNor.Base.Interfaces;

public interface IJob
{
	Task Execute(string arguments, CancellationToken cancellationToken);
}
