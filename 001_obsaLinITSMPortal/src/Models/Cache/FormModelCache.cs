/*
 * Typed in-memory cache holding FormModel instances; it passes the injected memory-cache options
 * to its base and supplies a display name for itself.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using obsaLin.ITSMPortal.Models.Forms;

namespace obsaLin.ITSMPortal.Models.Cache
{
    /// <summary>
    /// Memory cache for form models
    /// </summary>

    public class FormModelCache : TypedMemoryCache<FormModel> {
        public override string DisplayName { get { return "Form Models Cache"; } }
        public FormModelCache(IOptions<MemoryCacheOptions> optionsAccessor) : base(optionsAccessor) { }
    }
}
