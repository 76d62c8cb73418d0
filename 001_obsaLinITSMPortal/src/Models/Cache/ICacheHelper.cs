/*
 * A cache contract that extends ICacheManagable with typed properties for the current user. These
 * cover the user projection, time zone offset and info, photo, SIP address, license model, native
 * token handles, language list and support assignment mapping.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using obsaLin.ITSMPortal.Helpers.CacheManagement;
using obsaLin.ITSMPortal.Helpers.Licensing;

namespace obsaLin.ITSMPortal.Models.Cache
{
    public interface ICacheHelper : ICacheManagable
    {
        EnterpriseManagementObjectProjection EMOCurrentUser { get; set; }

        int UserTimeZoneOffset { get; set; }

        TimeZoneInfo UserTimeZoneInfo { get; set; }

        string UserFoto { get; set; }

        string UserSipAddress { get; set; }

        LicenseModel LicenseModel { get; set; }

        IntPtr UserToken { get; set; }

        IntPtr UserContextToken { get; set; }

        JArray All32Languages { get; set; }

        List<SupportAssigmentMappingData> SupportAssigmentMapping { get; set; }

        void Clear();

        /// <summary>
        /// Besides the typed properties, the helper stores arbitrary objects under string keys.
        /// </summary>
        void AddToCache(string key, object item);

        /// <summary>
        /// Reads a stored object back as type T, and the boolean result reports whether a value was
        /// returned.
        /// </summary>
        bool TryGetFromCache<T>(string key, out T item);
    }
}
