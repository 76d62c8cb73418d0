/*
 * Registers the three typed portal caches as singletons, so each cached kind gets one process-wide
 * cache instance. TryAdd leaves any registration already present for the same service type in
 * place, so repeated calls or custom registrations win.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Areas.EndUser.Models;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public static class PortalCacheServiceCollectionExtensions
    {
        public static IServiceCollection AddPortalCache(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Makes IOptions<MemoryCacheOptions> resolvable for the cache constructors.
            services.AddOptions();
            services.TryAdd(ServiceDescriptor.Singleton<ITypedMemoryCache<SCSMViewParser>, ViewParserCache>());
            services.TryAdd(ServiceDescriptor.Singleton<ITypedMemoryCache<FormModel>, FormModelCache>());
            services.TryAdd(ServiceDescriptor.Singleton<ITypedMemoryCache<RequestOfferingHandler>, RequestOfferingHandlerCache>());
            return services;
        }
    }
}
