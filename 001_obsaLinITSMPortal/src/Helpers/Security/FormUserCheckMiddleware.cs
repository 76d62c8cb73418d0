/*
 * Middleware that rejects script calls made after the signed-in user has changed. It compares the
 * itx.username cookie with the name on Thread.CurrentPrincipal. On a mismatch it answers 403 with
 * "User changed"; otherwise it passes the request to the next middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class FormUserCheckMiddleware
    {
        private RequestDelegate _next;

        public FormUserCheckMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            using (var tracer = new Tracer())
            {
                string user = context.Request.Cookies["itx.username"];
                tracer.WriteTrace(LogTraceLevel.Info, "User from cookies: '" + user + "'", new object[] { });

                // The check applies only when a cookie name is present and the X-RequestedBy
                // header has a value exactly equal to "angularjs". Page loads and other callers go
                // straight to the next middleware.
                if (!string.IsNullOrEmpty(user) && context.Request.Headers["X-RequestedBy"].Count > 0 &&
                    context.Request.Headers["X-RequestedBy"].Contains("angularjs"))
                {
                    var thread = Thread.CurrentPrincipal;
                    tracer.WriteTrace(LogTraceLevel.Verbose, "User from thread: '{0}', authenticated: {1}", thread?.Identity?.Name, thread?.Identity?.IsAuthenticated);

                    // The comparison ignores case, so names that differ only in letter case count
                    // as the same user.
                    if (thread?.Identity != null && !thread.Identity.Name.Equals(user, StringComparison.InvariantCultureIgnoreCase))
                    {
                        context.Response.StatusCode = 403;
                        await context.Response.WriteAsync("User changed");
                        return;
                    }
                }

                await _next(context);
            }
        }
    }
}
