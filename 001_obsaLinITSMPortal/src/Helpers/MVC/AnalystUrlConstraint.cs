/*
 * Route constraint that accepts a request only when the base check passes (no "angularjs"
 * X-RequestedBy header, since checkIfPresent is false) and the path is under /Analyst, or is
 * exactly "/" while the portal's default view mode is Analyst.
 */
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class AnalystUrlConstraint : AngularRouteConstraint
    {
        public AnalystUrlConstraint(ISdkService service) : base(false, service)
        {
        }

        public override bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            if (base.Match(httpContext, route, routeKey, values, routeDirection))
            {
                // StartsWithSegments matches whole segments, so "/Analyst/x" matches but
                // "/AnalystFoo" does not; case is ignored.
                if (httpContext.Request.Path.StartsWithSegments(new PathString("/Analyst"), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }

                if (httpContext.Request.Path.Equals(new PathString("/"), StringComparison.InvariantCultureIgnoreCase)
                    && sdlService.PortalSettings.DefaultViewMode == ViewModeEnum.Analyst)
                {
                    // Also catch if the Application is called without the Analyst part of the URL (but defined as default)
                    return true;
                }
            }

            return false;
        }
    }
}
