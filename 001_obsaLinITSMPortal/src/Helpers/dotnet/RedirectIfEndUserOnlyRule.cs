/*
 * URL rewrite rule that sends end-user-only users away from the analyst and admin areas. Requests
 * under /Analyst or /Admin are checked against the SDK service's cached IsEndUserOnly flag, read
 * through RunImpersonated. A true value ends the request with a 302 redirect to /EndUser, and
 * every other request passes on unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using obsaLin.ITSMPortal.Models.SDK;
using System.Linq;
using System.Security;

namespace obsaLin.ITSMPortal.Helpers.dotnet
{
    /// <summary>
    /// Redirects end-user-only users from the analyst and admin areas to the end user area
    /// </summary>
    public class RedirectIfEndUserOnlyRule : IRule
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public RedirectIfEndUserOnlyRule()
        {
        }

        public void ApplyRule(RewriteContext context)
        {
            var sdkService = (ISdkService)context.HttpContext.RequestServices.GetService(typeof(ISdkService));

            HttpRequest request = context.HttpContext.Request;

            // StartsWithSegments matches whole segments, so /Administrator is not caught by
            // /Admin.
            if (!request.Path.StartsWithSegments(new PathString("/Analyst")) && !request.Path.StartsWithSegments(new PathString("/Admin")))
            {
                return;
            }

            if (sdkService.RunImpersonated(() => sdkService.EmgCache.IsEndUserOnly))
            {
                HttpResponse response = context.HttpContext.Response;

                response.StatusCode = StatusCodes.Status302Found;
                // EndResponse stops further processing, so the 302 and its Location header are
                // sent as they stand.
                context.Result = RuleResult.EndResponse;
                response.Headers[Microsoft.Net.Http.Headers.HeaderNames.Location] = "/EndUser";
            }
        }
    }
}
