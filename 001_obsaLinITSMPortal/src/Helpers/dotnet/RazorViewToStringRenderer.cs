using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using System;
using System.IO;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.dotnet
{
    /// <summary>
    /// Renders a view with its model to a string, outside of a controller (the error page of
    /// ExceptionGeneralMiddleware).
    /// </summary>
    public class RazorViewToStringRenderer
    {
        private readonly IRazorViewEngine viewEngine;
        private readonly ITempDataProvider tempDataProvider;

        public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider)
        {
            this.viewEngine = viewEngine;
            this.tempDataProvider = tempDataProvider;
        }

        public async Task<string> RenderViewToStringAsync<TModel>(string viewName, TModel model, HttpContext httpContext)
        {
            // The request may have failed before routing, so it may have no route data.
            var actionContext = new ActionContext(httpContext, httpContext.GetRouteData() ?? new RouteData(), new ActionDescriptor());

            // A view name is looked up in the view locations, a path is taken as it is.
            var viewResult = this.viewEngine.FindView(actionContext, viewName, false);
            if (!viewResult.Success)
            {
                viewResult = this.viewEngine.GetView(null, viewName, false);
            }

            if (!viewResult.Success)
            {
                throw new InvalidOperationException(string.Format("View '{0}' not found", viewName));
            }

            using (var output = new StringWriter())
            {
                var viewData = new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
                var viewContext = new ViewContext(actionContext, viewResult.View, viewData, new TempDataDictionary(httpContext, this.tempDataProvider), output, new HtmlHelperOptions());
                await viewResult.View.RenderAsync(viewContext);
                return output.ToString();
            }
        }
    }
}
