/*
 * Builds management group connections to the SCSM server in three ways: a test connection to a
 * given server name, the per-user connection used by the cache with cache mode, timeouts and
 * language taken from portal settings, and a connection opened as the application pool account.
 * Each sets the connection language from a culture's three-letter Windows name and falls back to
 * "ENU" when the culture is null. Every method returns a new EnterpriseManagementGroup that the
 * caller owns. Portal settings are read on each call, so changed settings apply to the next
 * connection.
 */
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Globalization;
using System.Security.Principal;
using obsaLin.ITSMPortal.Models.Settings;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class EmgConnectionManager
    {
        IHttpContextAccessor _httpContextAccessor;
        IOptions<ITSMPortalSettings> _portalSettingsAccessor;
        public EmgConnectionManager(IHttpContextAccessor httpContextAccessor, IOptions<ITSMPortalSettings> portalSettingsAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            _portalSettingsAccessor = portalSettingsAccessor;
        }

        /// <summary>
        /// Returns null with the exception in errOut instead of throwing; on success errOut is
        /// null. An exception from building the group or from looking up the AD user base class
        /// makes the test fail.
        /// </summary>
        public EnterpriseManagementGroup TestConnection(CultureInfo cultureInfo, string serverName, out Exception errOut)
        {
            using (Tracer _ = new Tracer())
            {
                errOut = null;

                try
                {
                    EnterpriseManagementConnectionSettings connectionSettings = new EnterpriseManagementConnectionSettings(serverName);
                    _.WriteTrace("Connecting to SCSM server '{0}'", connectionSettings.ServerName);

                    if (cultureInfo != null)
                    {
                        _?.WriteTrace(LogTraceLevel.Debug, "Current language UI for management group {0}", cultureInfo.Name);
                        connectionSettings.ThreeLetterWindowsLanguageName = cultureInfo.ThreeLetterWindowsLanguageName;
                    }
                    else
                    {
                        connectionSettings.ThreeLetterWindowsLanguageName = "ENU";
                    }

                    EnterpriseManagementGroup emg = new EnterpriseManagementGroup(connectionSettings);
                    ManagementPackClass classSystemADUserBase = emg.EntityTypes.GetClass(Constants.Class_Microsoft_AD_UserBase);
                    return emg;
                }
                catch (Exception ex)
                {
                    errOut = ex;
                    return null;
                }
            }
        }

        /// <summary>
        /// Used by the cache for per-user connections; the server name, cache mode, cache
        /// configuration and timeout all come from the current portal settings.
        /// </summary>
        internal EnterpriseManagementGroup Connect(CultureInfo cultureInfo)
        {
            using (Tracer _ = new Tracer())
            {
                var portalSettings = _portalSettingsAccessor.Value;
                EnterpriseManagementConnectionSettings connectionSettings = new EnterpriseManagementConnectionSettings(portalSettings.ScsmServerNameOrIP);
                connectionSettings.CacheMode = portalSettings.SCSMCacheMode;
                _.WriteTrace($"CacheMode: {connectionSettings.CacheMode}");

                if (connectionSettings.CacheMode == CacheMode.Custom)
                {
                    // only with Custom mode we can change the cach configuration
                    connectionSettings.CacheConfiguration = portalSettings.SCSMCacheConfiguration;
                    _.WriteTrace($"CacheConfiguration: {connectionSettings.CacheConfiguration}");
                }

                // A value of zero or less leaves the SDK's default timeout in place.
                if (portalSettings.SCSMSendReceiveTimeout > 0)
                {
                    connectionSettings.SendReceiveTimeout = portalSettings.SCSMSendReceiveTimeout;
                }

                _.WriteTrace("Connecting to SCSM server '{0}'", connectionSettings.ServerName);

                if (cultureInfo != null)
                {
                    _?.WriteTrace(LogTraceLevel.Debug, "Current language UI for management group {0}", cultureInfo.Name);
                    connectionSettings.ThreeLetterWindowsLanguageName = cultureInfo.ThreeLetterWindowsLanguageName;
                }
                else
                {
                    connectionSettings.ThreeLetterWindowsLanguageName = "ENU";
                }

                // Fixed for every per-user connection and not taken from settings.
                connectionSettings.InactivityTimeout = 60;

                var emg = new EnterpriseManagementGroup(connectionSettings);
                return emg;
            }
        }

        /// <summary>
        /// Reverts impersonation for the whole method; the using declaration restores the caller's
        /// impersonation when the method returns, after the group was created under the pool
        /// identity. Needs a current HttpContext carrying the request culture feature.
        /// </summary>
        internal EnterpriseManagementGroup ConnectAsPool()
        {
            using (Tracer _ = new Tracer())
            {
                // connect as "Application Pool Identity"
                using var copContext = WindowsIdentity.Impersonate(IntPtr.Zero);

                var cultureInfo = _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.UICulture;
                // Unlike Connect, no cache mode, cache configuration or timeouts from settings are
                // applied here.
                EnterpriseManagementConnectionSettings connectionSettings = new EnterpriseManagementConnectionSettings(_portalSettingsAccessor.Value.ScsmServerNameOrIP);
                _.WriteTrace("Connecting to SCSM server '{0}'", connectionSettings.ServerName);

                if (cultureInfo != null)
                {
                    _?.WriteTrace(LogTraceLevel.Debug, "Current language UI for management group {0}", cultureInfo.Name);
                    connectionSettings.ThreeLetterWindowsLanguageName = cultureInfo.ThreeLetterWindowsLanguageName;
                }
                else
                {
                    connectionSettings.ThreeLetterWindowsLanguageName = "ENU";
                }

                var emg = new EnterpriseManagementGroup(connectionSettings);
                return emg;
            }
        }
    }
}
