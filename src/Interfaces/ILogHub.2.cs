using System.Threading.Tasks;

namespace BraviNor.Base.Interfaces
{
    public interface ILogHub
    {
        Task Log(object logMessage);
    }
}
