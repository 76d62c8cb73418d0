using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using obsaLin.ITSMPortal.Controllers.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;

namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    /// <summary>
    /// Base for controls that render a Razor view into a wrapping div.
    /// </summary>
    public abstract class PortalControl
    {
        public Dictionary<string, object> HtmlAttributes;
        public HtmlHelper HtmlHelper { get; set; }

        public virtual string ToHtmlString()
        {
            var tag = this.RenderView();
            tag.TagRenderMode = TagRenderMode.Normal;

            return ToMarkup(tag);
        }

        /// <summary>
        /// The tag's markup; TagBuilder.ToString gives only its type name.
        /// </summary>
        protected static string ToMarkup(TagBuilder tag)
        {
            using (var writer = new StringWriter())
            {
                tag.WriteTo(writer, HtmlEncoder.Default);
                return writer.ToString();
            }
        }

        /// <summary>
        /// With no name, the view is looked up under the control's class name.
        /// </summary>
        protected TagBuilder RenderView()
        {
            return this.RenderView(this.GetType().Name);
        }

        protected TagBuilder RenderView(string viewName)
        {
            return this.RenderView(viewName, this);
        }

        protected TagBuilder RenderView(string viewName, object model)
        {

            using (var sw = new StringWriter())
            {
                var httpContext = HtmlHelper.ViewContext.HttpContext;
                var routeData = new RouteData(HtmlHelper.ViewContext.RouteData);
                var controller = typeof(ControlsController).Name;
                // Points a copy of the route at the Controls controller so view lookup searches its
                // folder; the route data of the current view stays as it is.
                routeData.Values["controller"] = controller.Remove(controller.LastIndexOf("Controller"));
                var actionContext = new ActionContext(httpContext, routeData, HtmlHelper.ViewContext.ActionDescriptor);
                var compositeViewEngine = httpContext.RequestServices.GetService(typeof(ICompositeViewEngine)) as CompositeViewEngine;

                ViewEngineResult viewResult = compositeViewEngine.FindView(actionContext, viewName, false);

                // The rendered view gets a copy of the calling view's ViewData with this control as
                // its model, so the outer page keeps its own model.
                var viewData = new ViewDataDictionary<object>(HtmlHelper.ViewContext.ViewData, model);

                if (viewResult.View == null)
                    throw new ArgumentNullException(
                    "View", 
                    String.Format("Unable to find view '{0}' in context of '{1}' controller. Searched locations: \r\n{2}",
                        viewName,
                        actionContext.ActionDescriptor.Id,
                        String.Join(Environment.NewLine, viewResult.SearchedLocations.ToArray()))
                        );

                var viewContext = new ViewContext(
                                 actionContext,
                                 viewResult.View,
                                 viewData,
                                 HtmlHelper.ViewContext.TempData,
                                 sw,
                                 new HtmlHelperOptions());

                var renderTask = viewResult.View.RenderAsync(viewContext);
                // Blocks until rendering finishes because the caller expects a synchronous string.
                renderTask.Wait();

                TagBuilder tag = new TagBuilder("div");
                // The same attributes are merged onto this div, and FormFieldControl merges them
                // again on the returned tag.
                tag.MergeAttributes(this.HtmlAttributes);
                tag.InnerHtml.AppendHtml(sw.GetStringBuilder().ToString());

                return tag;
            }
        }
    }
}
