/*
 * Action filter that keeps end-user-only accounts out of the Analyst area. For a signed-in request
 * routed to area "Analyst" (compared without regard to case), it redirects to /EndUser when the
 * cached value reports IsEndUserOnly. Every other request goes through unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class EndUserAccessFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            using (Tracer objTracer = new Tracer())
            {
                if (context.HttpContext == null)
                {
                    new ArgumentNullException("Unable to get HTTP context from filter", "HttpContext");
                }

                ISdkService sdkService = context.HttpContext.RequestServices.GetService(typeof(ISdkService)) as ISdkService;
                // Anonymous requests skip the area check entirely; their access is settled by the
                // authorization handler.
                if (sdkService.IsAnonymous)
                {
                    return;
                }

                var okay = false;
                IEmgCache cache = context.HttpContext.RequestServices.GetService(typeof(IEmgCache)) as IEmgCache;
                var o = context.RouteData.Values["area"];
                // A missing or non-string area value leaves okay false, so the request continues
                // unchanged.
                if (o is string)
                {
                    okay = ((string)o).Equals("Analyst", StringComparison.InvariantCultureIgnoreCase);
                }
                if (okay)
                {
                    if (cache.Get().IsEndUserOnly)
                    {
                        // Setting Result before the action runs short-circuits it, so the action
                        // body never executes.
                        context.Result = new RedirectResult("/EndUser");
                    }
                }
            }
        }
    }
}
