/*
 * Route constraint that decides a match only by whether the request carries an X-RequestedBy
 * header containing "angularjs"; the checkIfPresent flag picks which side matches, so Angular AJAX
 * calls and full page loads can be routed apart. Subclasses call Match as a first gate, then add
 * path tests using the protected service.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Jaldania.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class AngularRouteConstraint : IRouteConstraint
    {
        /// <summary>
        /// True matches only marked Angular requests; false matches only requests without the
        /// marker.
        /// </summary>
        private bool checkIfPresent;
        protected ISdkService sdlService;

        public AngularRouteConstraint(bool checkIfPresent, ISdkService sdkService)
        {
            this.checkIfPresent = checkIfPresent;
            this.sdlService = sdkService;
        }

        public virtual bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            using (Tracer tracer = new Tracer("Match", "httpRequests"))
            {
                // The header dump is built only at Debug level, since it walks every header.
                if (tracer.TraceLevel == LogTraceLevel.Debug)
                {
                    var req = httpContext.Request;
                    var hds = httpContext.Request.Headers.Select(h => $"{h.Key}=\"{string.Join(",", h.Value.ToArray())}\"").ToArray();
                    tracer.WriteTrace(LogTraceLevel.Debug, $"{req.Method}\t{req.GetDisplayUrl()}\tHeaders: [{string.Join(", ", hds)}");
                }

                // Note! If it's any needed to check for specific header value items, please take a look at JavaScriptServices
                // But we currently are fine checking if "X-RequestedBy" is sent to the server
                if (httpContext.Request.Headers["X-RequestedBy"].Count > 0 && httpContext.Request.Headers["X-RequestedBy"].Contains("angularjs"))
                {
                    return checkIfPresent;
                }
                else
                {
                    return !checkIfPresent;
                }
            }
        }
    }
}
