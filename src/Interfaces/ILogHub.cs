/*
 * Accepts a log event of any type asynchronously.
 */
namespace BraviNor.Base.Interfaces;

public interface ILogHub
{
	System.Threading.Tasks.Task Log(object logEvent);
}
