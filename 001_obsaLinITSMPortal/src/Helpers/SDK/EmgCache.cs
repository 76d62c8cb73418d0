/*
 * Keeps one SCSM management group connection per Windows user name and reuses it across requests
 * while it is still connected and was opened for the current request's UI language. Get looks the
 * user up; on a miss, a disconnected group or a language mismatch it opens a new connection
 * through EmgConnectionManager and overwrites the dictionary entry. Each hit refreshes
 * LastAccessed, which CheckExpired compares with the configured sliding interval to remove and
 * dispose idle entries. ResetCache disposes all entries and empties the dictionary, and
 * RefreshCache is not supported and reports false.
 */
using obsaLin.ITSMPortal.Helpers.CacheManagement;
using obsaLin.ITSMPortal.Models.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class EmgCache: IEmgCache, ICacheManagable
    {
        readonly EmgConnectionManager _emgConnectionManager;
        readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IOptions<ITSMPortalSettings> _portalSettingsAccessor;

        public EmgCache(EmgConnectionManager emgConnectionManager, IHttpContextAccessor httpContextAccessor, IOptions<ITSMPortalSettings> portalSettingsAccessor)
        {
            _emgConnectionManager = emgConnectionManager;
            _httpContextAccessor = httpContextAccessor;
            _portalSettingsAccessor = portalSettingsAccessor;
        }

        /// <summary>
        /// The key is the name of the current thread's Windows identity, so entries are per user
        /// only when the caller runs as that user. The language comes from the request culture
        /// feature, which must be present on the current HttpContext.
        /// </summary>
        public EmgCachedModel Get()
        {
            using (Tracer _ = new Tracer())
            {
                using WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
                var cultureInfo = _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.UICulture;
                var userName = windowsIdentity.Name;

                _.WriteTrace($"Getting cache entry with user {userName} and culture {cultureInfo}");

                if (_cache.TryGetValue(userName, out EnterpriseManagementGroupCacheEntry cacheEntry))
                {
                    // Both conditions must hold: an entry connected with "ENU" is not reused for a
                    // request whose UI culture gives "DEU", and a new connection replaces it.
                    if (cacheEntry.Entry.Emg.IsConnected && cacheEntry.Entry.Emg.ConnectionSettings.ThreeLetterWindowsLanguageName == cultureInfo.ThreeLetterWindowsLanguageName)
                    {
                        _.WriteTrace("Return cached emg for user " + userName);
                        // Touching the entry here pushes its expiry out by
                        // EmgCacheSlidingIntervalMinutes, giving sliding expiration.
                        cacheEntry.LastAccessed = DateTimeOffset.UtcNow;
                        return cacheEntry.Entry;
                    }

                    _.WriteTrace($"Item found, but IsConnected: {cacheEntry.Entry.Emg.IsConnected} and ThreeLetterWindowsLanguageName {cacheEntry.Entry.Emg.ConnectionSettings.ThreeLetterWindowsLanguageName} != culture {cultureInfo.ThreeLetterWindowsLanguageName}");
                }

                // Reached on a miss, on a disconnected group or on a language mismatch.
                var newEntry = AddCacheEntry(userName, cultureInfo);
                return newEntry.Entry;
            }
        }

        public void CheckExpired()
        {
            using (Tracer _ = new Tracer())
            {
                // ToArray takes a snapshot, so entries can be removed inside the loop while Get
                // keeps adding on other threads.
                foreach (var keyValuePair in _cache.ToArray())
                {
                    // Example: last accessed at 10:00 with an interval of 20 gives an expiry of
                    // 10:20, so a check at 10:21 removes the entry.
                    var entryExpires = keyValuePair.Value.LastAccessed.AddMinutes(_portalSettingsAccessor.Value.EmgCacheSlidingIntervalMinutes);

                    if (entryExpires < DateTimeOffset.UtcNow)
                    {
                        // Only one caller's TryRemove can succeed for a given entry, so this path
                        // disposes each removed entry once.
                        if (_cache.TryRemove(keyValuePair.Key, out var removedEntry))
                        {
                            _.WriteTrace($"Removing cached emg for user {keyValuePair.Key}, expired at {removedEntry.LastAccessed}");

                            // dispose what we removed
                            removedEntry.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects before touching the dictionary, so if Connect throws the cache is left
        /// unchanged. The update delegate ignores the existing value, so under concurrent adds for
        /// one user the last connection stored wins.
        /// </summary>
        private EnterpriseManagementGroupCacheEntry AddCacheEntry(string userName, System.Globalization.CultureInfo cultureInfo)
        {
            using (Tracer _ = new Tracer())
            {
                var mg = _emgConnectionManager.Connect(cultureInfo);
                var newEntry = new EnterpriseManagementGroupCacheEntry(mg, _emgConnectionManager);
                _.WriteTrace("Adding cached emg for user " + userName);

                _cache.AddOrUpdate(userName, newEntry, (string s, EnterpriseManagementGroupCacheEntry cacheEntry) =>
                {
                    // a new EMG has been created, so we don't have to do anything here
                    return newEntry;
                });

                return newEntry;
            }
        }

        /// <summary>
        /// Keyed by Windows identity name; a concurrent dictionary because Get runs on request
        /// threads while CheckExpired runs from a timer.
        /// </summary>
        private readonly ConcurrentDictionary<string, EnterpriseManagementGroupCacheEntry> _cache = new ConcurrentDictionary<string, EnterpriseManagementGroupCacheEntry>();

        /// <summary>
        /// Pairs a cached model with its last access time; disposing clears the management pack
        /// cache, then disconnects and disposes the group.
        /// </summary>
        class EnterpriseManagementGroupCacheEntry: IDisposable
        {
            /// <summary>
            /// Building EmgCachedModel runs its end-user role checks against mg, so creating an
            /// entry already makes SDK calls.
            /// </summary>
            public EnterpriseManagementGroupCacheEntry(EnterpriseManagementGroup mg, EmgConnectionManager connectionManager)
            {
                if (mg is null)
                {
                    throw new ArgumentNullException(nameof(mg));
                }

                Entry = new EmgCachedModel(mg, connectionManager);
                LastAccessed = DateTimeOffset.UtcNow;
            }

            public EmgCachedModel Entry { get; }
            public DateTimeOffset LastAccessed { get; set; }
            public void Dispose()
            {
                Entry?.MPCache.Clear();
                Entry?.Emg.Disconnect();
                Entry?.Emg.Dispose();
            }
        }

        #region ICacheManagable Implementation
        public virtual string DisplayName => "Connections cache";
        public virtual bool Resetable => true;
        public virtual bool Refreshable => false;
        /// <summary>
        /// Counts cached users, not bytes.
        /// </summary>
        public long Size => _cache.Count;

        public Task<bool> RefreshCache()
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Disposes each entry before clearing; an exception from any dispose ends the loop, leaves
        /// the dictionary uncleared and yields false.
        /// </summary>
        public Task<bool> ResetCache()
        {
            using (Tracer tracer = new Tracer())
            {
                try
                {
                    foreach (var item in _cache)
                    {
                        item.Value.Dispose();
                    }
                    _cache.Clear();

                    return Task.FromResult(true);
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to clear connections cache");
                    return Task.FromResult(false);
                }
            }
        }
        #endregion
    }
}
