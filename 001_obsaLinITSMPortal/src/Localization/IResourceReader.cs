using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace obsaLin.ITSMPortal.Localization
{
    /// <summary>
    /// The interface providing access to localized resources.
    /// </summary>
    public interface IResourceReader
    {
        CultureInfo[] AvailibleUICulture { get; }

        CultureInfo[] AvailibleCulture { get; }

        /// <summary>
        /// Only the outer map is concurrent. The inner Dictionary instances are not safe for
        /// concurrent writes.
        /// </summary>
        ConcurrentDictionary<string, Dictionary<string, string>> AvailibleLanguages { get; }
    }
}
