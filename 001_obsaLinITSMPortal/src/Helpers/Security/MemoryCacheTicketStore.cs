/*
 * Keeps authentication tickets in the process's memory cache so that the cookie only needs to
 * carry a generated key instead of the whole ticket. Storing creates a new key and hands off to
 * renewal, which writes the ticket under that key with its expiration rules. Retrieval and removal
 * look up the same key. Every operation is wrapped in a debug-level trace scope.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class MemoryCacheTicketStore : ITicketStore
    {

        private const string KeyPrefix = "AuthSessionStore";
        private readonly IMemoryCache _cache;

        public MemoryCacheTicketStore(IMemoryCache cache)
        {
            _cache = cache;
        }

        public async Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            using (new Tracer("StoreAsync", "D:\\a\\1\\s\\ITSMPortal.v3\\Helpers\\Security\\MemoryCacheTicketStore.cs", 27, true, LogTraceLevel.Debug, null, "Security"))
            {
                // The key is the fixed prefix followed by a fresh GUID in its default 36-character
                // form, so each stored ticket gets its own key.
                var key = KeyPrefix + Guid.NewGuid().ToString();
                // Reusing the renewal path means a first store and later renewals set expiration
                // the same way.
                await RenewAsync(key, ticket);
                return key;
            }
        }

        public Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            using (var _trace = new Tracer("RenewAsync", "D:\\a\\1\\s\\ITSMPortal.v3\\Helpers\\Security\\MemoryCacheTicketStore.cs", 38, true, LogTraceLevel.Debug, key, "Security"))
            {
                var options = new MemoryCacheEntryOptions();
                var expiresUtc = ticket.Properties.ExpiresUtc;

                // An absolute expiry is set only when the ticket carries one; otherwise only the
                // sliding window limits the entry.
                if (expiresUtc.HasValue)
                {
                    _trace.WriteTrace(LogTraceLevel.Debug, "Ticket expiration: {0}", expiresUtc.Value);
                    options.SetAbsoluteExpiration(expiresUtc.Value);
                }
                // With both limits set, the entry is evicted at whichever comes first. For
                // example, a ticket expiring in 30 minutes is gone at 30 minutes even while it is
                // still being used.
                options.SetSlidingExpiration(TimeSpan.FromMinutes(60));
                _cache.Set(key, ticket, options);
                return Task.FromResult(0);
            }
        }

        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            using (var _trace = new Tracer("RetrieveAsync", "D:\\a\\1\\s\\ITSMPortal.v3\\Helpers\\Security\\MemoryCacheTicketStore.cs", 59, true, LogTraceLevel.Debug, key, "Security"))
            {
                // On a miss, the ticket is left null, and the caller receives null.
                bool result = _cache.TryGetValue(key, out AuthenticationTicket ticket);
                _trace.WriteTrace(LogTraceLevel.Debug, "Ticker {0} retrived result: {1}", key, result);
                return Task.FromResult(ticket);
            }
        }

        public Task RemoveAsync(string key)
        {
            using (new Tracer("RemoveAsync", "D:\\a\\1\\s\\ITSMPortal.v3\\Helpers\\Security\\MemoryCacheTicketStore.cs", 70, true, LogTraceLevel.Debug, key, "Security"))
            {
                _cache.Remove(key);
                return Task.FromResult(0);
            }
        }
    }
}
