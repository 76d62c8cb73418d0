/*
 * Configuration root that keeps its provider list so callers can inspect it.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.dotnet
{
    public class ConfigurationRootWithProviders : ConfigurationRoot
    {
        IList<IConfigurationProvider> _providers;
        ConfigurationReloadToken _changeToken = new ConfigurationReloadToken();

        public ConfigurationRootWithProviders(IList<IConfigurationProvider> providers) : base(providers)
        {
            if (providers == null)
            {
                throw new ArgumentNullException(nameof(providers));
            }

            _providers = providers;
        }

        /// <summary>
        /// Enumerable.Reverse yields a reversed sequence without changing the list, putting first
        /// the last-added provider, whose values win in ConfigurationRoot.
        /// </summary>
        public IEnumerable<IConfigurationProvider> Providers => _providers.Reverse();
    }
}
