/*
 * Decides AuthorizeAnalystRequirement for MVC requests. It first rebuilds the signed-in Windows
 * user from the cached token. It then succeeds for a non-anonymous user, for actions or
 * controllers marked [AllowAnonymous], and for those marked AllowAnonymousIfEnabled while end-user
 * anonymous access is on. Anonymous requests under /EndUser or /api also pass when that setting is
 * on. If none of these match, the handler leaves the requirement unmet and authorization fails.
 */
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Reflection;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class AuthorizeRequirementHandler : AuthorizationHandler<AuthorizeAnalystRequirement>
    {
        private ISdkService sdkService;
        private IHttpContextAccessor httpContextAccessor;
        public AuthorizeRequirementHandler(ISdkService sdkService, IHttpContextAccessor httpContextAccessor)
        {
            this.sdkService = sdkService;
            this.httpContextAccessor = httpContextAccessor;
        }
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AuthorizeAnalystRequirement requirement)
        {
            using (Tracer objTracer = new Tracer())
            {
                if (context.Resource is AuthorizationFilterContext mvcContext)
                {
                    if (mvcContext.ActionDescriptor is ControllerActionDescriptor)
                    {
                        // A non-zero cached token means a user logged in earlier, so
                        // ProcessLoggedUser rebuilds the Windows principal on the thread and on
                        // HttpContext before IsAnonymous is read.
                        if (sdkService.CacheHelper.UserToken != System.IntPtr.Zero)
                        {
                            FormsAuthenticationExtensions.ProcessLoggedUser(sdkService.CacheHelper.UserToken, sdkService, httpContextAccessor);
                        }

                        // Succeed does not return here, so the attribute checks below still run
                        // and may call Succeed again, which has no further effect.
                        if (!sdkService.IsAnonymous)
                        {
                            context.Succeed(requirement);
                        }

                        var action = mvcContext.ActionDescriptor as ControllerActionDescriptor;

                        if (AcceptAnonymous(action.ControllerTypeInfo) || AcceptAnonymous(action.MethodInfo))
                        {
                            context.Succeed(requirement);
                            return Task.CompletedTask;
                        }
                        // For example, an action tagged AllowAnonymousIfEnabled passes only while
                        // EndUserPortalSettings.EnableAnonymousAccess is true; otherwise control
                        // falls through to the path check.
                        if (AcceptAnonymousIfEnabled(action.ControllerTypeInfo) ||
                            AcceptAnonymousIfEnabled(action.MethodInfo))
                        {
                            context.Succeed(requirement);
                            return Task.CompletedTask;
                        }
                    }

                    if (sdkService.IsAnonymous)
                    {
                        if (sdkService.PortalSettings.EndUserPortalSettings.EnableAnonymousAccess)
                        {
                            // StartsWithSegments matches whole segments and ignores case here:
                            // "/enduser/tickets" and "/API/x" pass, but "/EndUserX" does not.
                            if (mvcContext.HttpContext.Request.Path.StartsWithSegments(new PathString("/EndUser"), System.StringComparison.InvariantCultureIgnoreCase) ||
                                mvcContext.HttpContext.Request.Path.StartsWithSegments(new PathString("/api"), System.StringComparison.InvariantCultureIgnoreCase))
                            {
                                context.Succeed(requirement);
                            }
                        }
                    }
                }

                // This line is also reached when Resource is not an AuthorizationFilterContext,
                // and in that case the requirement never succeeds.
                return Task.CompletedTask;
            }
        }

        private bool AcceptAnonymous(ICustomAttributeProvider o)
        {
            return o.IsDefined(typeof(Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute), true);
        }

        private bool AcceptAnonymousIfEnabled(ICustomAttributeProvider o)
        {
            return o.IsDefined(typeof(AllowAnonymousIfEnabledAttribute), true) && sdkService.PortalSettings.EndUserPortalSettings.EnableAnonymousAccess;
        }
    }
}
