/*
 * Adds Clear and Count extensions to IMemoryCache. Clear tries three ways in order: the concrete
 * MemoryCache type, a public Clear method found by reflection, and a Clear method on the object
 * behind an EntriesCollection property. It throws when none of them applies. Count supports only
 * MemoryCache.
 */
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Reflection;

namespace obsaLin.ITSMPortal.Helpers.CacheManagement
{
    public static class IMemoryCacheExtensions
    {

        /// <summary>
        /// Clear the IMemoryCache instance
        /// </summary>
        /// <param name="cache"></param>
        public static void Clear(this IMemoryCache cache)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("Memory cache must not be null");
            }

            // last resort to get the entries count: use specific review for Microsoft.Extensions.Caching.Memory.MemoryCache
            MemoryCache mCache = cache as MemoryCache;
            // Compact(1) asks MemoryCache to remove 100% of its entries, which empties it.
            if (mCache != null)
            {
                // .net core 2.0
                mCache.Compact(1);
                return;
            }

            // Microsoft.Extensions.Caching.Memory - 1.1 +
            MethodInfo mInfo = cache.GetType().GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public);
            if (mInfo != null)
            {
                mInfo.Invoke(cache, null);
                return;
            }

            // Microsoft.Extensions.Internal.ObjectMethodExecutor

            PropertyInfo cInfo = cache.GetType().GetProperty("EntriesCollection", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // EntriesCollection is looked up with both public and non-public binding, and the
            // public Clear found on its value is invoked.
            if (cInfo != null)
            {
                object coherentState = cInfo.GetValue(cache);
                if (coherentState != null)
                {
                    mInfo = coherentState.GetType().GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public);
                    if (mInfo != null)
                    {
                        mInfo.Invoke(coherentState, null);
                        return;
                    }
                }
            }
            // Reached only when none of the three strategies above found anything to call.
            throw new InvalidOperationException("Unable to clear memory cache instance of type " + cache.GetType().FullName);
        }

        public static int Count(this IMemoryCache cache)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("Memory cache must not be null");
            }

            // last resort to get the entries count: use specific review for Microsoft.Extensions.Caching.Memory.MemoryCache
            MemoryCache mCache = cache as MemoryCache;
            // Other IMemoryCache implementations have no count source here and end in the
            // exception below.
            if (mCache != null)
            {
                return mCache.Count;
            }

            throw new InvalidOperationException("Unable to cache count for instance of type " + cache.GetType().FullName);
        }
    }
}
