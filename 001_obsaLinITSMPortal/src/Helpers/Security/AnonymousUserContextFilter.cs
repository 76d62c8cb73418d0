using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Web.Administration;
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using obsaLin.ITSMPortal.Helpers.API;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class AnonymousUserContextFilter : IActionFilter
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISdkService sdkService;

        public AnonymousUserContextFilter(ISdkService sdkService, IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.sdkService = sdkService;
        }
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            using (Tracer tracer = new Tracer("AnonymousUserContextFilter", logger: "Security"))
            {
                if (this.sdkService.CacheHelper.UserToken != IntPtr.Zero)
                {
                    FormsAuthenticationExtensions.ProcessLoggedUser(this.sdkService.CacheHelper.UserToken, this.sdkService, httpContextAccessor);
                }

                // something to log now
                string cookieUserName = context.HttpContext.Request.Cookies["itx.username"];
                bool isApiRequest = context.HttpContext.Request.Headers["X-RequestedBy"].Count > 0 && context.HttpContext.Request.Headers["X-RequestedBy"].Contains("angularjs");
                tracer.WriteTrace(LogTraceLevel.Info, string.Format("User from cookies: '{0}', isApi: {1}, request: {2}, IP: {3}", cookieUserName, isApiRequest, context.HttpContext.Request.Path, context.HttpContext.Connection.RemoteIpAddress));
                if (context.HttpContext.User == null || (context.HttpContext.User?.Identity == null || (context.HttpContext.User?.Identity?.Name == null && this.sdkService.PortalSettings.EndUserPortalSettings.EnableAnonymousAccess)))
                {
                    if (!string.IsNullOrEmpty(cookieUserName) && isApiRequest)
                    {
                        tracer.WriteTrace(LogTraceLevel.Warn, string.Format("User is not logged in, but send user name '{0}' in cookies, forbid request {1}", cookieUserName, context.HttpContext.Request.Path));
                        var user = Thread.CurrentPrincipal;
                        string temporarUser = user?.Identity?.Name;
                        tracer.WriteTrace(LogTraceLevel.Info, string.Format("User from thread: '{0}', authenticated: {1}", user?.Identity?.Name, user?.Identity?.IsAuthenticated));
                        // Set as the result, so the action does not run and answer in place of the 403.
                        context.Result = new Microsoft.AspNetCore.Mvc.StatusCodeResult(403);
                        return;
                    }
                    else
                    {
                        // try to load anonymous user - so SDK will switch on anonymous access
                        tracer.WriteTrace(LogTraceLevel.Info, "No user context, try to load anonymous");
                        using (ServerManager manager = new ServerManager())
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Get application configuration");
                            Configuration config = manager.GetApplicationHostConfiguration();
                            tracer.WriteTrace(LogTraceLevel.Debug, "Application configuration present: {0}", config != null);
                            ConfigurationSection anonymousAuthenticationSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", this.sdkService.PortalSettings.IISSiteName);
                            tracer.WriteTrace(LogTraceLevel.Debug, "anonymousAuthenticationSection present: {0}", anonymousAuthenticationSection != null);
                            if (anonymousAuthenticationSection != null)
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "anonymous user name: {0}", anonymousAuthenticationSection["userName"]);
                                string osUser = (string)anonymousAuthenticationSection["userName"];
                                if (!string.IsNullOrEmpty(osUser) && osUser != "IUSR")
                                {
                                    // A name without a domain is a local account, "." to LogonUser, as at sign-in.
                                    string[] domainUser = osUser.Contains(@"\") ? osUser.Split('\\') : new[] { ".", osUser };
                                    IntPtr token = IntPtr.Zero;
                                    var result = ActiveDirectoryHelper.LogonUser(domainUser[1], domainUser[0], (string)anonymousAuthenticationSection["password"], ref token);
                                    tracer.WriteTrace(LogTraceLevel.Debug, "Result", result);
                                    if (result == LDAP_RESULT.LOGON32_SUCCESS)
                                    {
                                        FormsAuthenticationExtensions.ProcessLoggedUser(token, sdkService, httpContextAccessor, false);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "User context: {0}", context.HttpContext.User.Identity.Name);
                }
            }
        }
    }
}
