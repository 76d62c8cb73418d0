/*
 * Keeps per-session portal state in an IMemoryCache and in the ASP.NET Core session. Most
 * memory-cache keys are prefixed with the current session's Id, so sessions sharing the cache get
 * separate entries. LicenseModel and All32Languages use fixed keys and are shared across sessions.
 * EMOCurrentUser keeps only the user's object Id in the session and the projection itself in a
 * per-session ConcurrentDictionary, loading it from the SDK service when either is missing. Clear
 * removes this session's scoped entries and empties the session. Members that build session keys
 * or touch the session need a current HttpContext with session enabled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obsaLin.ITSMPortal.Helpers;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Caching.Memory;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.Extensions.DependencyInjection;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Helpers.CacheManagement;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public class CacheHelper : ICacheHelper, ICacheManagable
    {
        /// <summary>
        /// Entries from different sessions are kept apart only by the session Id prefix added in
        /// SessionAwareId.
        /// </summary>
        private IMemoryCache memoryCache;
        private IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Null outside a request, so members that use it then fail with a NullReferenceException.
        /// </summary>
        private ISession session => httpContextAccessor.HttpContext?.Session;
        /// <summary>
        /// Absolute lifetime counted from each Set call; the TimeSpan overload of Set sets
        /// expiration relative to now.
        /// </summary>
        private TimeSpan deafaultTimeout = new TimeSpan(0, 10, 0); //10min
        /// <summary>
        /// Memory Caching für den Portal Cache
        /// </summary>
        /// <param name="memoryCache"></param>
        /// <param name="httpContextAccessor"></param>
        public CacheHelper(IMemoryCache memoryCache, IHttpContextAccessor httpContextAccessor)
        {
            this.memoryCache = memoryCache;
            this.httpContextAccessor = httpContextAccessor;


        }

        /// <summary>
        /// Appends the key to the session Id with no separator; for example, session Id "abc" and
        /// key "UserToken" give "abcUserToken".
        /// </summary>
        private string SessionAwareId(string id)
        {
            using (Tracer trace = new Tracer())
            {
                // Session.Id is used with or without a session cookie, so the key stays the same
                // for the whole session lifetime.
                if (httpContextAccessor.HttpContext.Request.Cookies.ContainsKey(".AspNetCore.Session"))
                {
                    string SessionCookieKey = httpContextAccessor.HttpContext.Request.Cookies[".AspNetCore.Session"];
                    trace.WriteTrace(LogTraceLevel.Debug, "Session Cookie Key found");
                    return httpContextAccessor.HttpContext.Session.Id + id;
                }

                return httpContextAccessor.HttpContext.Session.Id + id;
            }

        }

        /// <summary>
        /// Returns this session's map of projections keyed by object Id, creating an empty one with
        /// the ten-minute lifetime when absent. After it expires the next read starts empty, so
        /// EMOCurrentUser falls back to the SDK.
        /// </summary>
        private ConcurrentDictionary<Guid, EnterpriseManagementObjectProjection> ObjectCache
        {
            get
            {
                using (Tracer trace = new Tracer())
                {
                    if (memoryCache.Get<ConcurrentDictionary<Guid, EnterpriseManagementObjectProjection>>(SessionAwareId("ObjectCache")) == null)
                    {
                        memoryCache.Set(SessionAwareId("ObjectCache"), new ConcurrentDictionary<Guid, EnterpriseManagementObjectProjection>(), deafaultTimeout);
                    }
                    return memoryCache.Get<ConcurrentDictionary<Guid, EnterpriseManagementObjectProjection>>(SessionAwareId("ObjectCache"));
                                    }
            }
        }

        /// <summary>
        /// Uses a fixed ten-minute absolute expiration under the session-scoped key; setting the
        /// same key again replaces the entry.
        /// </summary>
        public void AddToCache(string key, object item)
        {
            var options = new MemoryCacheEntryOptions();
            options.SetAbsoluteExpiration(TimeSpan.FromMinutes(10));
            memoryCache.Set(SessionAwareId(key), item, options);
        }

        /// <summary>
        /// Returns the value for the specified key as type T.
        /// </summary>
        /// <typeparam name="T">Expected return type</typeparam>
        /// <param name="key">Cache key</param>
        /// <param name="item">Output</param>
        /// <returns></returns>
        public bool TryGetFromCache<T>(string key, out T item)
        {
            object value;

            // Check if we already cached this value.
            if (memoryCache.TryGetValue(SessionAwareId(key), out value) && value is T)
            {
                var result = (T)value;
                // Get as typed result
                item = result;
                return true;
            }

            // A missing key and a value of another type both end here; a stored null also lands
            // here, because null is never T.
            item = default(T);
            return false;
        }

        
        


        /// <summary>
        /// Goes through the EMOCurrentUser setter, so the Id lands in the session and the
        /// projection in ObjectCache; a null user removes the session key instead.
        /// </summary>
        private EnterpriseManagementObjectProjection UpdateCurrentUser()
        {
            ISdkService sdk = httpContextAccessor.GetService<ISdkService>();
            EnterpriseManagementObjectProjection user = sdk.GetCurrentUser();
            EMOCurrentUser = user;
            return user;
        }

        /// <summary>
        /// Read path is session Id string, then ObjectCache lookup, then an SDK call, so a new
        /// session or an expired map costs one SDK round trip.
        /// </summary>
        public EnterpriseManagementObjectProjection EMOCurrentUser
        {
            get
            {          
                    string userId = session.GetString("EMOCurrentUser");


                    if (string.IsNullOrEmpty(userId))
                    {
                        return UpdateCurrentUser();
                    }
               
                // Parsing sits outside the try, so a session value that is not a Guid throws
                // FormatException to the caller.
                Guid g = new Guid(userId);
                // Any exception from the map lookup is swallowed and treated as a miss, falling
                // back to the SDK.
                try
                {
                    if (ObjectCache.ContainsKey(g))
                    {
                        return ObjectCache[g];
                    }
                }
                catch
                {
                    
                }
                return UpdateCurrentUser();

            }
            set
            {
                // A null value only removes the session key and leaves any projection in
                // ObjectCache; the next read then reloads from the SDK.
                if (value != null)
                {
                    lock (session)
                    {
                        session.SetString("EMOCurrentUser", value.Object.Id.ToString());
                    }

                    lock (ObjectCache)
                    {
                        // Both branches leave the projection stored under its Id; the AddOrUpdate
                        // update delegate also returns the new value, so an entry added
                        // concurrently is overwritten.
                        if (ObjectCache.ContainsKey(value.Object.Id))
                        {
                            ObjectCache[value.Object.Id] = value;
                        }
                        else
                        {
                            ObjectCache.AddOrUpdate(value.Object.Id, value, new Func<Guid, EnterpriseManagementObjectProjection, EnterpriseManagementObjectProjection>((Guid key, EnterpriseManagementObjectProjection val) =>
                            {
                                return value;
                            }));

                        }
                    }
                }
                else
                {
                    session.Remove("EMOCurrentUser");
                }
            }
        }

        public IntPtr UserContextToken
        {
            get
            {
                // On a miss TryGetValue sets the out value to default, so an absent token reads as
                // IntPtr.Zero.
                IntPtr value = IntPtr.Zero;
                memoryCache.TryGetValue(SessionAwareId("UserContextToken"), out value);
                return value;
            }
            set
            {

                memoryCache.Set(SessionAwareId("UserContextToken"), value, deafaultTimeout);
            }

        }

        public int UserTimeZoneOffset
        {
            get
            {
                // A missing or expired entry reads as 0, which cannot be told apart from a real
                // offset of zero.
                return memoryCache.Get<int>(SessionAwareId("UserTimeZoneOffset"));
            }
            set
            {
                memoryCache.Set(SessionAwareId("UserTimeZoneOffset"), value, deafaultTimeout);
            }
        }

        public TimeZoneInfo UserTimeZoneInfo
        {
            get
            {
                // Without a stored zone the server's local time zone is returned.
                if (memoryCache.Get<TimeZoneInfo>(SessionAwareId("UserTimeZoneInfo")) == null)
                {
                    return TimeZoneInfo.Local;
                }
                return memoryCache.Get<TimeZoneInfo>(SessionAwareId("UserTimeZoneInfo"));
            }
            set
            {
                memoryCache.Set(SessionAwareId("UserTimeZoneInfo"), value, deafaultTimeout);
            }
        }

        /// <summary>
        /// Kept in the session instead of the memory cache, so the ten-minute lifetime does not
        /// apply; Clear empties it along with the rest of the session.
        /// </summary>
        public string UserFoto
        {
            get
            {
                return session.GetString("UserFoto");
            }
            set
            {
                session.SetString("UserFoto", value);
            }
        }

        /// <summary>
        /// Unlike the other session-scoped entries, this one uses a sliding expiration, so each
        /// read extends its life; a missing entry reads as IntPtr.Zero.
        /// </summary>
        public IntPtr UserToken
        {
            get
            {
                using (Tracer trace = new Tracer())
                {
                    string sessionId = this.SessionAwareId("UserToken");
                    trace.WriteTrace(LogTraceLevel.Info, "Get UserToken for current session");
                    IntPtr userToken = memoryCache.Get<IntPtr>(sessionId);
                    trace.WriteTrace(LogTraceLevel.Debug, "UserToken for current session is {0}", userToken);
                    return userToken;
                }
            }
            set
            {
                using (Tracer trace = new Tracer())
                {
                    // Writing to the session marks it modified so its cookie is issued, which
                    // keeps the session Id, and the keys built from it, the same across later
                    // requests.
                    session.SetString("UserToken", session.Id);
                    string sessionId = this.SessionAwareId("UserToken");
                    trace.WriteTrace(LogTraceLevel.Info, "Update UserToken for current session to {0}", value);
                    memoryCache.Set(sessionId, value, new MemoryCacheEntryOptions()
                    {
                        SlidingExpiration = FormsAuthenticationExtensions.ExpiraionTimeSpan
                    });
                }
            }
        }

        /// <summary>
        /// Fixed key without expiration: one value shared by all sessions that stays until it is
        /// removed or evicted; Clear does not touch it.
        /// </summary>
        public obsaLin.ITSMPortal.Helpers.Licensing.LicenseModel LicenseModel
        {
            get
            {
                return memoryCache.Get<obsaLin.ITSMPortal.Helpers.Licensing.LicenseModel>("LicenseModel");
            }
            set
            {
                memoryCache.Set("LicenseModel", value);
            }
        }

        public string UserSipAddress
        {
            get
            {
                return session.GetString("UserSipAddress");
            }
            set
            {
                session.SetString("UserSipAddress", value);
            }
        }

        /// <summary>
        /// Same as LicenseModel: a fixed key shared by every session, with no expiration.
        /// </summary>
        public JArray All32Languages
        {
            get
            {
                return memoryCache.Get<JArray>("All32Languages");
            }
            set
            {
                memoryCache.Set<JArray>("All32Languages", value);
            }
        }

        public List<SupportAssigmentMappingData> SupportAssigmentMapping
        {
            get
            {
                // Null when nothing was stored or the entry expired.
                return memoryCache.Get<List<SupportAssigmentMappingData>>(SessionAwareId("SupportAssigmentMapping"));
            }
            set
            {
                memoryCache.Set<List<SupportAssigmentMappingData>>(SessionAwareId("SupportAssigmentMapping"), value, deafaultTimeout);
            }
        }

        /// <summary>
        /// Removes only the named session-scoped entries. Keys written through AddToCache and
        /// UserContextToken stay until they expire. Clearing the session drops the stored user Id,
        /// UserFoto and UserSipAddress.
        /// </summary>
        public void Clear()
        {
            memoryCache.Remove(SessionAwareId("ObjectCache"));
            memoryCache.Remove(SessionAwareId("UserTimeZoneOffset"));
            memoryCache.Remove(SessionAwareId("UserTimeZoneInfo"));
            memoryCache.Remove(SessionAwareId("UserToken"));
            memoryCache.Remove(SessionAwareId("SupportAssigmentMapping"));
            
            
            session.Clear();

        }

        public string DisplayName => "Objects memory cache";

        public bool Refreshable => false;

        public bool Resetable => true;

        public long Size => memoryCache.Count();

        /// <summary>
        /// Nothing to reload, which matches Refreshable being false.
        /// </summary>
        public Task<bool> RefreshCache()
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Errors from clearing are traced and not rethrown; the task completes with false both on
        /// success and on failure.
        /// </summary>
        public Task<bool> ResetCache()
        {
            using (Tracer trace = new Tracer())
            {
                try
                {
                    memoryCache.Clear();
                    return Task.FromResult(false);
                }catch(Exception ex)
                {
                    trace.WriteExceptionTrace(ex, "Unable to clear memory cache");
                }
            }
            return Task.FromResult(false);
        }
    }
}
