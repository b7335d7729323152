using BraviNor.Base.Enums;

namespace BraviNor.Base.Interfaces
{
    public interface IVitWebApiService
    {
        /// <summary>
        /// Returns a T for a VitWeb type, brand and endpoint; passphrase is optional.
        /// </summary>
        Task<T> Get<T>(VitWebType type, string brand, string endpoint, string passphrase = "");
    }
}
