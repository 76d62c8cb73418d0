/*
 * The contract every administrable cache meets: a display name, size, capability flags and async
 * reset and refresh operations.
 */
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.CacheManagement
{
    public interface ICacheManagable
    {
        string DisplayName { get; }

        Task<bool> RefreshCache();

        Task<bool> ResetCache();

        long Size { get; }

        bool Resetable { get; }

        bool Refreshable { get; }
    }
}
