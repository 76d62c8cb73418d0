/*
 * A typed cache contract restricted to reference types that can also be reset and refreshed like
 * other managed caches.
 */
using obsaLin.ITSMPortal.Helpers.CacheManagement;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public interface ITypedMemoryCache<T> : ICacheManagable where T : class
    {
        bool TryGetValue(string key, out T item);
        T Set(object key, T item);
        void Remove(object key);
    }
}
