/*
 * Hands out ResxStringLocalizer instances that all share the one injected resource reader. The
 * type-based overload caches one localizer per type full name, while the base-name overload builds
 * a new one on each call and ignores its arguments. None of them pins a culture, so each follows
 * the current UI culture at lookup time.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Concurrent;

namespace obsaLin.ITSMPortal.Localization
{
    public class ResxStringLocalizerFactory : IStringLocalizerFactory
    {
        private IHostingEnvironment hostingEnvironment;
        private IResourceReader resourceReader;

        private readonly ConcurrentDictionary<string, ResxStringLocalizer> _localizerCache = new ConcurrentDictionary<string, ResxStringLocalizer>();

        public ResxStringLocalizerFactory(IHostingEnvironment hostingEnvironment, IResourceReader resourceReader)
        {
            this.hostingEnvironment = hostingEnvironment;
            this.resourceReader = resourceReader;
        }

        public IStringLocalizer Create(Type resourceSource)
        {
            using (new Tracer())
            {
                if (resourceSource == null)
                {
                    throw new ArgumentNullException(nameof(resourceSource));
                }

                var typeInfo = resourceSource;
                var baseName = typeInfo.FullName;

                // GetOrAdd is given a value rather than a factory, so a localizer is constructed
                // on every call, but it is stored only when the name is new.
                return _localizerCache.GetOrAdd(baseName, new ResxStringLocalizer(resourceReader));
            }
        }

        public IStringLocalizer Create(string baseName, string location)
        {
            return new ResxStringLocalizer(resourceReader);
        }
    }
}
