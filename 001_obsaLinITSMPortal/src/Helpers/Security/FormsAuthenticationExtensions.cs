/*
 * Sets up cookie authentication backed by a Windows logon token. AddObsaLinFormsAuthentication
 * registers the "Cookies" scheme with an in-memory ticket store, a two-hour sliding expiry and
 * API-aware redirects. ProcessLoggedUser turns a token into the thread and HttpContext principal
 * and caches the token. ValidateAsync runs on each cookie validation and either rebuilds the
 * principal from that cached token or signs the user out. The itx.username cookie written here is
 * the value FormUserCheckMiddleware compares against.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public static class FormsAuthenticationExtensions
    {
        public const string MiddlewareInstance = "obsaLinFormsAuthenticationInstance";
        /// <summary>
        /// The default cookie lifetime is two hours; with sliding expiration it is renewed as the
        /// user stays active.
        /// </summary>
        public static TimeSpan ExpiraionTimeSpan = new TimeSpan(2, 0, 0);

        public static IServiceCollection AddObsaLinFormsAuthentication(this IServiceCollection services, ITSMPortalSettings settings)
        {
            // Builds a provider from the registrations made so far to obtain the IMemoryCache that
            // backs the ticket store.
            ServiceProvider provider = services.BuildServiceProvider();
            var memCache = provider.GetService<IMemoryCache>();

            services.AddAuthentication("Cookies").AddCookie(options =>
            {
                options.LoginPath = new Microsoft.AspNetCore.Http.PathString("/Auth/Login/");
                options.AccessDeniedPath = new Microsoft.AspNetCore.Http.PathString("/Auth/NotAllowed/");
                // With a session store, the cookie carries only a key while the ticket itself
                // lives in the process memory cache, so tickets are lost when the process
                // restarts.
                options.SessionStore = new MemoryCacheTicketStore(memCache);
                options.ExpireTimeSpan = ExpiraionTimeSpan;
                options.SlidingExpiration = true;
                options.Events = new CookieAuthenticationEvents()
                {
                    OnValidatePrincipal = ValidateAsync,
                    OnRedirectToLogin = (context) =>
                    {
                        // API callers get a status code instead of an HTML redirect. For example,
                        // an unauthenticated /api/tickets request with status 200 returns 401,
                        // while /Analyst/Home is redirected to /Auth/Login/. An /api request whose
                        // status is already something other than 200 is redirected like any other
                        // request.
                        if (context.Request.Path.StartsWithSegments("/api") &&
                        context.Response.StatusCode == 200)
                        {
                            context.Response.StatusCode = 401;
                        }
                        else
                        {
                            context.Response.Redirect(context.RedirectUri);
                        }

                        return Task.CompletedTask;
                    },
                    OnRedirectToAccessDenied = (context) =>
                    {
                        // The same rule applies to a forbidden request: /api answers 403, and
                        // other paths go to /Auth/NotAllowed/.
                        if (context.Request.Path.StartsWithSegments("/api") &&
                        context.Response.StatusCode == 200)
                        {
                            context.Response.StatusCode = 403;
                        }
                        else
                        {
                            context.Response.Redirect(context.RedirectUri);
                        }

                        return Task.CompletedTask;
                    }
                };
            });

            return services;
        }
        
        public static bool IsAuthenticated(this IHtmlHelper html)
        {
            return html.ViewContext.HttpContext.User != null && html.ViewContext.HttpContext.User.Identity != null &&
                   html.ViewContext.HttpContext.User.Identity.IsAuthenticated;
        }

        /// <summary>
        /// When isAuthenticated is false, the method builds an anonymous-type identity and deletes
        /// the itx.username cookie instead of caching the token.
        /// </summary>
        public static ClaimsPrincipal ProcessLoggedUser(IntPtr loggedOnUserPtr, ISdkService sdkService, IHttpContextAccessor httpContextAccessor, bool isAuthenticated = true)
        {
            using(var tracer = new Tracer())
            {
                var windowsIdentity = new WindowsIdentity(loggedOnUserPtr, "WindowsAuthentication", isAuthenticated ? WindowsAccountType.Normal : WindowsAccountType.Anonymous, isAuthenticated);
                tracer.WriteTrace(LogTraceLevel.Debug, "Set WindowsIdentity to current user and current thread, user: {0}", windowsIdentity.Name);
                // This thread principal is the one FormUserCheckMiddleware compares with the
                // username cookie.
                Thread.CurrentPrincipal = new WindowsPrincipal(windowsIdentity);

                if (isAuthenticated)
                {
                    if (loggedOnUserPtr == IntPtr.Zero)
                    {
                        throw new Exception("Current user pointer is empty");
                    }

                    // EMOCurrentUser is cleared before the new token is stored, so no record of a
                    // previous user stays paired with the new token.
                    sdkService.CacheHelper.EMOCurrentUser = null;
                    sdkService.CacheHelper.UserToken = loggedOnUserPtr;
                    httpContextAccessor.HttpContext.Response.Cookies.Append("itx.username", windowsIdentity.Name);
                }
                else
                {
                    httpContextAccessor.HttpContext.Response.Cookies.Delete("itx.username");
                }
                // The returned principal is the same object that is now set on HttpContext.User.
                httpContextAccessor.HttpContext.User = new ClaimsPrincipal(windowsIdentity);
                return httpContextAccessor.HttpContext.User;
            }
        }

        public static async Task ValidateAsync(CookieValidatePrincipalContext context)
        {
            using (var tracer = new Tracer())
            {
                // Get the the necessary services via DI
                ISdkService sdkService = context.HttpContext.RequestServices.GetRequiredService<ISdkService>();
                // Only cookie names are logged; each value is written as "(hidden)".
                tracer.WriteTrace(LogTraceLevel.Debug, "Cookies data:\r\n{0}", string.Join(Environment.NewLine, context.HttpContext.Request.Cookies.Select(p => $"{p.Key}: (hidden)").ToArray()));
                var userPtr = sdkService.CacheHelper.UserToken;
                // A zero token means no logon is cached, so the cookie principal is rejected and
                // its scheme is signed out.
                if (userPtr == IntPtr.Zero)
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "User Token is empty, logging out user", new object[] { });
                    // Reject the user if it wasn't in the cache
                    context.RejectPrincipal();
                    await context.HttpContext.SignOutAsync(context.Scheme.Name);
                    return;
                }

                sdkService.CacheHelper.UserToken = userPtr;
                // The identity is rebuilt from the cached token on each validation instead of
                // being read from the ticket.
                var wi = new WindowsIdentity(sdkService.CacheHelper.UserToken, "WindowsAuthentication");
                tracer.WriteTrace(LogTraceLevel.Verbose, "Re-logging in user {0}", wi.Name);
                context.HttpContext.User = new ClaimsPrincipal(wi);
            }
        }
    }
}
