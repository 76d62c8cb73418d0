/*
 * Gives request offering handlers their own typed memory cache, reporting "Request Offerings
 * Cache" as its display name; storage and reset come from TypedMemoryCache.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public class RequestOfferingHandlerCache : TypedMemoryCache<RequestOfferingHandler>
    {
        public override string DisplayName => "Request Offerings Cache";
        public RequestOfferingHandlerCache(IOptions<MemoryCacheOptions> optionsAccessor) : base(optionsAccessor)
        {
        }
    }
}
