/*
 * Resolves localized strings from per-language dictionaries supplied by an IResourceReader and
 * keyed by culture name. Each lookup uses the culture fixed at construction, or the current UI
 * culture at call time when none was given. If that culture has no dictionary, the lookup falls
 * back one level to its parent culture. Hits are kept in a thread-safe cache, and WithCulture
 * builds a new localizer pinned to a single culture.
 */
using obsaLin.ITSMPortal.Helpers;
using Microsoft.Extensions.Localization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace obsaLin.ITSMPortal.Localization
{
    public class ResxStringLocalizer : IStringLocalizer
    {
        private IResourceReader resourceReader;
        /// <summary>
        /// Keys join the requested culture name and the resource name with an underscore, e.g.
        /// "de-AT_Save"; the key keeps the requested culture even when the text came from the
        /// parent "de" dictionary.
        /// </summary>
        private ConcurrentDictionary<string, string> stringsCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Null means every lookup follows CultureInfo.CurrentUICulture instead of a fixed culture.
        /// </summary>
        private CultureInfo strictCulture;

        public ResxStringLocalizer(IResourceReader resourceReader, CultureInfo ci = null)
        {
            this.resourceReader = resourceReader;
            strictCulture = ci;
        }

        private string GetLocalizedString(string name)
        {
            using (var TR = new Tracer())
            {
                CultureInfo culture = strictCulture == null ? CultureInfo.CurrentUICulture : strictCulture;

                string key = culture.Name + "_" + name;
                if (stringsCache.ContainsKey(key))
                {
                    return stringsCache[key];
                }
                else
                {
                    // language not supported, try to get base language (separated by -)
                    // EN-US -> EN
                    if (!resourceReader.AvailibleLanguages.ContainsKey(culture.Name) && culture.Parent != CultureInfo.InvariantCulture)
                    {
                        // Only one step up: "de-AT" tries "de", but a neutral culture such as
                        // "de", whose parent is the invariant culture, is looked up as is.
                        culture = culture.Parent;
                    }
                    if (resourceReader.AvailibleLanguages.TryGetValue(culture.Name, out Dictionary<string, string> Resources))
                    {
                        if (Resources.ContainsKey(name))
                        {
                            // Only hits are cached, so a missing name is looked up again on every
                            // call.
                            stringsCache.TryAdd(key, Resources[name]);
                            return Resources[name];
                        }
                    }

                    // Unknown names come back bracketed, e.g. "Save" gives "[Save]", so gaps show
                    // in the UI instead of throwing.
                    return "[" + name + "]";
                }
            }
        }

        public LocalizedString this[string name]
        {
            get
            {
                return new LocalizedString(name, GetLocalizedString(name));
            }
        }

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var format = GetLocalizedString(name);
                // The bracketed placeholder for a missing name has no format items, so it formats
                // to itself; a translated text with more placeholders than arguments makes
                // string.Format throw a FormatException.
                return new LocalizedString(name, string.Format(format, arguments));
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            CultureInfo culture = strictCulture == null ? CultureInfo.CurrentUICulture : strictCulture;
            
            // language not supported, try to get base language (separated by -)
            // EN-US -> EN
            if (includeParentCultures && !resourceReader.AvailibleLanguages.ContainsKey(culture.Name) && culture.Parent != CultureInfo.InvariantCulture)
            {
                // Parent fallback here happens only when includeParentCultures is true, and the
                // result lists that single dictionary without merging in its parent; the string
                // cache is not consulted.
                culture = culture.Parent;
            }

            if (resourceReader.AvailibleLanguages.TryGetValue(culture.Name, out Dictionary<string, string> Resources))
            {
                return Resources.Select(kp => new LocalizedString(kp.Key, kp.Value));
            }
            // A culture with no dictionary yields an empty sequence, not null.
            return new List<LocalizedString>();
        }

        public IStringLocalizer WithCulture(CultureInfo culture)
        {
            return new ResxStringLocalizer(resourceReader, culture);
        }
    }
}
