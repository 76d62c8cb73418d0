using Microsoft.EnterpriseManagement.Common;
using System;
using System.Linq;
using System.Security.Principal;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    /// <summary>
    /// Per-user state built on one connection: the end-user-only flag is computed at construction
    /// and roles are loaded lazily.
    /// </summary>
    public class EmgCachedModel
    {
        private readonly EmgConnectionManager _connectionManager;
        Guid[] _smUserRoles;
        EnterpriseManagementObjectProjection _currentUser;
        public EnterpriseManagementGroup Emg { get; }
        public bool IsEndUserOnly { get; private set; }
        public EnterpriseManagementObjectProjection CurrentUser => _currentUser;
        public MPCache MPCache { get; }
        public EmgCachedModel(EnterpriseManagementGroup mg, EmgConnectionManager connectionManager)
        {
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            Emg = mg ?? throw new ArgumentNullException(nameof(mg));
            CheckIfEndUser();
            MPCache = new MPCache(mg);
        }

        /// <summary>
        /// Roles are loaded once; if loading failed they stay null and are retried on the next
        /// call.
        /// </summary>
        public Guid[] GetSmUserRoles(ISdkService sdkService)
        {
            // run impersonated
            if (_smUserRoles == null)
            {
                sdkService.RunImpersonated(InitUserRoles);
            }

            return _smUserRoles;
        }

        /// <summary>
        /// Looks up the user's roles through a connection opened as the application pool account,
        /// passing the user's name as the subject.
        /// </summary>
        private void InitUserRoles()
        {
            using (Tracer tracer = new Tracer())
            {
                try
                {
                    string windowsIdentityName = "";
                    bool revertToAppPoolAccount = false;
                    using (WindowsIdentity currentWindowsIdentity = WindowsIdentity.GetCurrent())
                    {
                        // Only an impersonated identity needs reverting; otherwise the thread
                        // already runs as the pool account.
                        // ImpersonationLevel throws under Mono, so only there the token decides: it is the effective uid and
                        // the portal runs as root (uid 0), so any other token is an impersonation, as the level says on Windows.
                        if (currentWindowsIdentity.IsAuthenticated && (Type.GetType("Mono.Runtime") == null
                            ? currentWindowsIdentity.ImpersonationLevel == TokenImpersonationLevel.Impersonation : currentWindowsIdentity.Token != IntPtr.Zero))
                        {
                            revertToAppPoolAccount = true;
                            tracer.WriteTrace("InitUserRoles executed under impersonation");
                        }

                        // The name is captured before reverting, because afterwards the current
                        // identity is the pool account.
                        windowsIdentityName = currentWindowsIdentity.Name;
                    }

                    WindowsImpersonationContext copContext = null;

                    try
                    {
                        // run our query as "Application Pool Identity"+"sAMAccountName"
                        if (revertToAppPoolAccount)
                        {
                            tracer.WriteTrace("Revert to application pool account");
                            // Impersonating IntPtr.Zero reverts to the process identity until
                            // copContext is disposed in finally.
                            copContext = WindowsIdentity.Impersonate(IntPtr.Zero);
                        }

                        tracer.WriteTrace($"Init user roles for '{windowsIdentityName}'");
                        using (var poolEmg = _connectionManager.ConnectAsPool())
                        {
                            _smUserRoles = poolEmg
                                .Security
                                .GetUserRolesForOperationAndUser(Constants.Operation_Object__Get, windowsIdentityName).ToArray();
                        }
                    }
                    finally
                    {
                        copContext?.Dispose();
                    }

                    // Role names are looked up only for debug traces; lookup failures are ignored
                    // so they never affect the result.
                    if (_smUserRoles != null && tracer.TraceLevel == LogTraceLevel.Debug)
                    {
                        foreach (var smRole in _smUserRoles)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Found role with id '{0}'", smRole);
                            try
                            {
                                var role = Emg.Security.GetUserRole(smRole);
                                tracer.WriteTrace(LogTraceLevel.Debug, "Found role by id '{0}': '{1}'", role.Id, role.DisplayName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to get UserRolesForOperationAndUser, please check Operations Manager log for error event 26319 and make sure that Application Pool Account is SCSM Admin");
                }
            }
        }


        /// <summary>
        /// True only when the user holds the end-user role and none of the listed operator, analyst
        /// or admin roles.
        /// </summary>
        private void CheckIfEndUser()
        {
            IsEndUserOnly = Emg.Security.IsUserEndUser()
                && !Emg.Security.IsUserAdministrator()
                && !Emg.Security.IsUserAdvancedOperator()
                && !Emg.Security.IsUserOperator()
                && !Emg.Security.IsUserIncidentResolver()
                && !Emg.Security.IsUserActivityImplementer()
                && !Emg.Security.IsUserAuthor()
                && !Emg.Security.IsUserChangeInitiator()
                && !Emg.Security.IsUserChangeManager()
                && !Emg.Security.IsUserProblemAnalyst()
                && !Emg.Security.IsUserReadonlyOperator()
                && !Emg.Security.IsUserReleaseManager()
                && !Emg.Security.IsUserReportOperator()
                && !Emg.Security.IsUserServiceRequestAnalyst()
                ;
        }
    }
}
