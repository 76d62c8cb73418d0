/*
 * Extends the policy-based authorize filter for anonymous end users. When the SDK service reports
 * an anonymous user and end-user anonymous access is enabled, requests under /EndUser or /api skip
 * the policy. Every other request is checked by the base filter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using obsaLin.ITSMPortal.Models.SDK;
using System;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class AnonymousAuthorizeFilter : AuthorizeFilter
    {
        public AnonymousAuthorizeFilter(AuthorizationPolicy policy) : base(policy)
        {
        }

        public override Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            ISdkService service = (context.HttpContext.RequestServices.GetService(typeof(ISdkService)) as ISdkService);

            if (service.IsAnonymous && service.PortalSettings.EndUserPortalSettings.EnableAnonymousAccess)
            {
                // StartsWithSegments matches whole segments and ignores case: /enduser/home
                // matches, but /EndUserAdmin does not.
                if (context.HttpContext.Request.Path.StartsWithSegments(new PathString("/EndUser"), StringComparison.InvariantCultureIgnoreCase) ||
                    context.HttpContext.Request.Path.StartsWithSegments(new PathString("/api"), StringComparison.InvariantCultureIgnoreCase))
                {
                    // A completed task with no Result set lets the request through.
                    return Task.FromResult(0);
                }
            }

            return base.OnAuthorizationAsync(context);
        }
    }
}
