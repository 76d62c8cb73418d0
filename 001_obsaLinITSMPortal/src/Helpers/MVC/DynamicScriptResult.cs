/*
 * Partial view result that serves the rendered view as JavaScript, plus Controller extensions that
 * build it from a view name and/or model, sharing the controller's ViewData and TempData.
 */
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Options;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    /// <summary>
    ///     A helper class for easily creating a JavaScript response for use with MVC and ajax - dynamically injecting scripts into the page via partial views.
    /// </summary>
    public class DynamicScriptResult : PartialViewResult
    {
        public override void ExecuteResult(ActionContext context)
        {
            base.ExecuteResult(context);
            context.HttpContext.Response.ContentType = "application/javascript; charset=UTF-8";
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            // Set before the base call so the header is in place before the view writes the body.
            context.HttpContext.Response.ContentType = "application/javascript; charset=UTF-8";
            return base.ExecuteResultAsync(context);
        }
    }

    public static class DynamicScriptExtension
    {
        internal static DynamicScriptResult DynamicScript(this Controller controller)
        {
            // All overloads funnel into the four-argument form; a null view name leaves ViewName
            // null, so the framework falls back to the action name.
            return DynamicScript(controller, null, null);
        }

        internal static DynamicScriptResult DynamicScript(this Controller controller, object model)
        {
            return DynamicScript(controller, null, model);
        }

        internal static DynamicScriptResult DynamicScript(this Controller controller, string viewName)
        {
            return DynamicScript(controller, viewName, null);
        }

        internal static DynamicScriptResult DynamicScript(this Controller controller, string viewName, object model)
        {
            if (model != null)
            {
                // A null model leaves any model already on ViewData untouched.
                controller.ViewData.Model = model;
            }

            return new DynamicScriptResult
            {
                ViewName = WebUtility.UrlEncode(viewName),
                ViewData = controller.ViewData,
                TempData = controller.TempData
            };
        }
    }
}
