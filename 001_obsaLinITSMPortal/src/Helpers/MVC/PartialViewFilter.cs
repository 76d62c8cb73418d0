/*
 * Before each action, stores in HttpContext.Items["_partial"] whether the query string has a
 * "partial" key, whatever its value, such as "?partial" or "?partial=0".
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class PartialViewFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            context.HttpContext.Items["_partial"] = context.HttpContext.Request.Query.Keys.Contains("partial");
        }
    }
}
