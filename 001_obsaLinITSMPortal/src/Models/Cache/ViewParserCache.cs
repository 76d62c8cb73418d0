/*
 * Gives parsed view definitions their own typed memory cache, reporting "View Definitions Cache"
 * as its display name; behaviour comes from TypedMemoryCache.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public class ViewParserCache : TypedMemoryCache<SCSMViewParser>
    {
        public override string DisplayName => "View Definitions Cache";

        public ViewParserCache(IOptions<MemoryCacheOptions> optionsAccessor) : base(optionsAccessor)
        {
        }
    }
}
