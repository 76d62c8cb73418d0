/*
 * Action filter that lets the action run only for requests IsLocal accepts and answers all others
 * with ForbidResult, which goes through the configured authentication scheme.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class LocalOnlyAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.Request.IsLocal())
            {
                base.OnActionExecuting(filterContext);
            }
            else
            {
                filterContext.Result = new ForbidResult();
            }
        }
    }
}
