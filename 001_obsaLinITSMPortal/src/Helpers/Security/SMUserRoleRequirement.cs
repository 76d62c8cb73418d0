/*
 * Defines an authorization requirement carrying a role id and a handler that decides it through
 * ISdkService. A Windows-authenticated user succeeds when IsUserInSMRole confirms the role. Any
 * other identity fails. If the check throws and the requirement is the administrators role, the
 * handler retries by impersonating the user and asking the SDK's IsUserAdministrator.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class SMUserRoleRequirement : IAuthorizationRequirement
    {
        public Guid RoleId { get; set; }

        public SMUserRoleRequirement(Guid roleId)
        {
            RoleId = roleId;
        }
    }

    public class SMUserRoleHandler : AuthorizationHandler<SMUserRoleRequirement>
    {
        private ISdkService sdkService;

        public SMUserRoleHandler(ISdkService sdkService)
        {
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Always returns a completed task, because the checks are synchronous. The outcome is set
        /// only through Succeed or Fail on the context.
        /// </summary>
        protected override Task HandleRequirementAsync(
            AuthorizationHandlerContext context, SMUserRoleRequirement requirement)
        {
            using (var tr = new Tracer(LogTraceLevel.Debug))
            {
                try
                {
                    tr.WriteTrace(LogTraceLevel.Info, "User: {0}", context.User?.Identity?.Name);
                    tr.WriteTrace(LogTraceLevel.Debug, "Identity type: {0}", context.User?.Identity?.GetType().Name);
                    bool result = false;
                    // Non-Windows identities skip the role lookup and leave result false, so they
                    // fall through to Fail. A null User throws here and lands in the catch block.
                    if (context.User.Identity is WindowsIdentity)
                    {
                        tr.WriteTrace(LogTraceLevel.Debug, "Impersonated user: {0}", context.User?.Identity?.Name);
                        result = sdkService.IsUserInSMRole(requirement.RoleId, context.User?.Identity?.Name);
                        tr.WriteTrace(LogTraceLevel.Debug, "ResultL: {0}", result);
                    }
                    if (result)
                    {
                        context.Succeed(requirement);
                    }
                    else
                    {
                        tr.WriteTrace(LogTraceLevel.Info, "Fail requirements {0}", requirement.RoleId);
                        context.Fail();
                    }
                    return Task.FromResult(0);
                }
                catch (Exception ex)
                {
                    // The fallback applies only to the administrators role. Every other role goes
                    // straight to logging and Fail.
                    if(requirement.RoleId == Constants.UserRole_Administrators)
                    {
                        tr.WriteTrace(LogTraceLevel.Info, "Try to check using IsUserAdministrator");
                        try
                        {
                            // If the identity is not a WindowsIdentity, the "as" cast yields null
                            // and this call throws. The empty catch then lets control reach Fail.
                            using ((context.User.Identity as WindowsIdentity).Impersonate())
                            {
                                // A false answer also falls through to the shared Fail below.
                                if (sdkService.MG.Security.IsUserAdministrator())
                                {
                                    context.Succeed(requirement);
                                    return Task.FromResult(0);
                                }
                            }
                        }
                        catch { }
                    }
                    tr.WriteExceptionTrace(ex);
                    context.Fail();
                    return Task.FromResult(0);
                }
            }
        }
    }
}
