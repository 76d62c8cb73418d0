/*
 * Base for caches that each hold one reference type: a MemoryCache subclass that also reports
 * itself to cache management. Each subclass instance is a separate MemoryCache, so resetting one
 * leaves the others untouched.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.CacheManagement;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public abstract class TypedMemoryCache<T> : MemoryCache, ITypedMemoryCache<T>, ICacheManagable where T : class
    {
        public TypedMemoryCache(IOptions<MemoryCacheOptions> optionsAccessor) : base(optionsAccessor)
        {
        }

        public virtual string DisplayName => GetType().Name;

        public virtual bool Resetable => true;

        public virtual bool Refreshable => false;

        public long Size => this.Count();

        public Task<bool> RefreshCache()
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Completes with true on success; a failure is traced and yields false.
        /// </summary>
        public Task<bool> ResetCache()
        {
            using (Tracer trace = new Tracer())
            {
                try
                {
                    this.Clear();
                    return Task.FromResult(true);
                }
                catch (Exception ex)
                {
                    trace.WriteExceptionTrace(ex, "Unable to clear memory cache");
                }
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Passes no expiration, so entries stay until they are removed, evicted or reset.
        /// </summary>
        public T Set(object key, T item)
        {
            return this.Set<T>(key, item);
        }

        /// <summary>
        /// A stored null or a value of another type counts as a miss and sets item to null.
        /// </summary>
        public bool TryGetValue(string key, out T item)
        {
            object value;
            if (this.TryGetValue(key, out value))
            {
                T givenValue = value as T;
                if(givenValue != null)
                {
                    item = givenValue;
                    return true;
                }
            }
            item = null;
            return false;
        }
    }
}
