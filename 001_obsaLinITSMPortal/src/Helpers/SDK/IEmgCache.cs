using obsaLin.ITSMPortal.Helpers.CacheManagement;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    /// <summary>
    /// Defines a contract for a class that caches and provides the current emg
    /// </summary>
    public interface IEmgCache : ICacheManagable
    {
        /// <summary>
        /// return the cached emg
        /// </summary>
        /// <returns></returns>
        EmgCachedModel Get();

        /// <summary>
        /// Checks whether the emg is expired or not and resets it if necessary
        /// </summary>
        void CheckExpired();
    }
}
