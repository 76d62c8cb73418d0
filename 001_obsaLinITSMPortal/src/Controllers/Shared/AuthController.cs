/*
 * Serves sign-in, password change and sign-out, passing form models to the sign-in manager and
 * answering with a return path. The POST actions turn any exception into a 500 whose body is the
 * exception message. On success they answer 200 with the path itself, falling back to "/" for
 * non-local paths. Sign-out depends on the portal's authentication method: with exchange cookies
 * it uses a short-lived marker cookie to tell a repeat request from a new user. Otherwise it signs
 * out through the manager and stamps a version cookie.
 */
namespace obsaLin.ITSMPortal.Controllers.Shared
{
    #region using

    using obsaLin.ITSMPortal.Helpers;
    using obsaLin.ITSMPortal.Models.SDK;
    using obsaLin.ITSMPortal.Models.Security;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Options;
    using System;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion using

    public class AuthController : Controller
    {
        /// <summary>
        /// Supplies the portal settings that choose the sign-out branch, and the Clear call used
        /// when a different user signs out.
        /// </summary>
        private ISdkService sdkService;
        /// <summary>
        /// Performs the actual SignIn, ChangePassword and SignOut work; this controller only maps
        /// its outcome to HTTP results.
        /// </summary>
        private ISignInManager singInManager;
        /// <summary>
        /// Only the session cookie name is read from these options, so that cookie can be deleted
        /// on sign-out.
        /// </summary>
        private SessionOptions sessionOptions;

        private IHttpContextAccessor httpContextAccessor;

        #region constructor

        public AuthController(ISdkService sdkService, ISignInManager singInManager, IOptions<SessionOptions> sessionOptions, IHttpContextAccessor httpContextAccessor)
        {
            this.sdkService = sdkService;
            this.singInManager = singInManager;
            this.sessionOptions = sessionOptions.Value;
            this.httpContextAccessor = httpContextAccessor;
        }

        #endregion constructor

        [AllowAnonymous]
        public IActionResult Login([FromQuery]string returnPath = "/")
        {
            // Storing a value marks the session as modified, so ASP.NET Core issues the session
            // cookie with this page before the login POST. The null-conditional skips this when no
            // HTTP context is available.
            httpContextAccessor.HttpContext?.Session.SetString("Init", "Init");
            return View(nameof(Login));
        }

        [HttpPost]
        [AllowAnonymous]
        public async Task<IActionResult> Login(LoginFormModel model, [FromQuery]string returnPath = "/")
        {
            try
            {
                await singInManager.SignIn(model);
            }
            catch (Exception ex)
            {
                // Every failure, including rejected credentials, comes back as 500 with the
                // exception text as the body.
                return StatusCode(500, ex.Message);
            }

            // On success the body is the return path itself, not a redirect; the client navigates
            // to it. Only local paths are returned; any other return path falls back to the root.
            return new OkObjectResult(Url.IsLocalUrl(returnPath) ? returnPath : "/");
        }

        public IActionResult ChangePassword([FromQuery]string returnPath = "/")
        {
            return View(nameof(ChangePassword));
        }

        [HttpPost]
        public async Task<IActionResult> ChangePassword(ChangePasswordFormModel model, [FromQuery]string returnPath = "/")
        {
            try
            {
                await singInManager.ChangePassword(model);
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }

            // As with login, the client receives the path to navigate to rather than a redirect.
            return new OkObjectResult(Url.IsLocalUrl(returnPath) ? returnPath : "/");
        }


        [Route("Auth/SignOut")]
        public async Task<IActionResult> SignOut([FromQuery] string returnPath = "/")
        {
            using (var tracer = new Tracer())
            {
                // With exchange cookies the marker cookie decides the outcome. A first call by
                // "alice" finds no cookie, stores "alice" for one minute and returns 401. A later
                // call made as "bob" sees "alice" != "bob", clears state and redirects. A repeat
                // call as "alice" gets 401 again with a refreshed cookie.
                if (sdkService.PortalSettings.AuthenticationMethod == obsaLin.ITSMPortal.Helpers.Security.AuthenticationMethodEnum.ExchangeCookies)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "itxSingOutUser cookies: {0}", Request.Cookies.ContainsKey("itxSingOutUser") ? Request.Cookies["itxSingOutUser"] : "[none]");
                    tracer.WriteTrace(LogTraceLevel.Debug, "returnPath: {0}", returnPath);

                    if (Request.Cookies.ContainsKey("itxSingOutUser") && Request.Cookies["itxSingOutUser"] != Request.HttpContext.User.Identity.Name)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Clear session and cookies");
                        // Drops the SDK service's state, then deletes the version, marker and
                        // session cookies and clears the server-side session. The next request
                        // therefore starts fresh.
                        sdkService.Clear();
                        HttpContext.Response.Cookies.Delete("obsalin:version");
                        HttpContext.Response.Cookies.Delete("itxSingOutUser");
                        HttpContext.Response.Cookies.Delete(sessionOptions.Cookie?.Name);
                        HttpContext.Session.Clear();

                        HttpContext.Response.Headers.Add("Cache-control", "no-store, must-revalidate, private,no-cache"); // HTTP 1.1.
                        HttpContext.Response.Headers.Add("Pragma", "no-cache"); // HTTP 1.0.
                        HttpContext.Response.Headers.Add("Expires", "0"); // Proxies.

                        // The process identity is looked up only when tracing at Info or more, and
                        // is disposed straight after logging.
                        if (tracer.TraceLevel >= LogTraceLevel.Info)
                        {
                            using (var user_ = WindowsIdentity.GetCurrent())
                            {
                                tracer.WriteTrace(LogTraceLevel.Info, "WindowsIdentity user: {0}", user_.Name);
                            }
                        }

                        // The request user is copied to the thread principal before the following
                        // trace lines read it.
                        Thread.CurrentPrincipal = HttpContext.User;
                        tracer.WriteTrace(LogTraceLevel.Info, "Logged in with user: {0}", Request.HttpContext.User.Identity.Name);

                        if (tracer.TraceLevel == LogTraceLevel.Debug)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Thread Info:\r\nCurrentPrincipal: {0}\r\nManagedThreadId: {1}\r\n",
                                Thread.CurrentPrincipal.Identity?.Name, 
                                Thread.CurrentThread.ManagedThreadId);

                            foreach (var auth in Request.HttpContext.Authentication.GetAuthenticationSchemes())
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "AuthenticationScheme: {0}", auth.AuthenticationScheme);
                            }
                        }

                        // Only this branch redirects; the non-local check keeps the target inside
                        // the site.
                        return Redirect(Url.IsLocalUrl(returnPath) ? returnPath : "/");
                    }

                    tracer.WriteTrace(LogTraceLevel.Info, "Try to signout user: {0}", Request.HttpContext.User.Identity.Name);

                    if (tracer.TraceLevel >= LogTraceLevel.Info)
                    {
                        using (var user_ = WindowsIdentity.GetCurrent())
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "WindowsIdentity user: {0}", user_.Name);

                            tracer.WriteTrace(LogTraceLevel.Debug, "Thread Info:\r\nCurrentPrincipal: {0}\r\nManagedThreadId: {1}\r\n",
                                Thread.CurrentPrincipal.Identity?.Name,
                                Thread.CurrentThread.ManagedThreadId);

                            tracer.WriteTrace(LogTraceLevel.Debug, "Session Info:\r\nId: {0}\r\nKeys: {1}\r\n",
                                Request.HttpContext.Session.Id,
                                string.Join(";", Request.HttpContext.Session.Keys.ToArray())
                                );
                        }
                    }

                    // The marker holds the current user name for one minute, so a different user
                    // signing in within that time reaches the clearing branch above.
                    Response.Cookies.Append("itxSingOutUser", Request.HttpContext.User.Identity.Name, new CookieOptions() { Expires = DateTimeOffset.Now.AddMinutes(1) });

                    return Unauthorized();
                }
                else
                {
                    // This path signs out through the manager alone, with no marker cookie
                    // involved.
                    await singInManager.SignOut();
                    // The current UTC time as a Windows file time gives the version cookie a new
                    // value on each sign-out.
                    HttpContext.Response.Cookies.Append("obsalin:version", DateTime.UtcNow.ToFileTime().ToString());
                    return Redirect("/");
                }
            }
        }
    }
}
