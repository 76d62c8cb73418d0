using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public static class FormControlsHelper
    {
        /// <summary>
        /// Renders an ITSM Portal Control
        /// </summary>
        public static HtmlString ITSMPortalControl(this HtmlHelper htmlHelper, string propertyName, EMOPropertyTypeEnum propertyType, bool isReadOnly = false, object htmlAttributes = null)
        {
            using (StringWriter sw = new StringWriter())
            {
                // Passes the enum member's name as the control type, so member X renders the view
                // "_XControl".
                return htmlHelper.ITSMPortalControl(propertyName, propertyType.ToString(), isReadOnly, htmlAttributes);
            }
        }

        /// <summary>
        /// Renders an ITSM Portal Control
        /// </summary>
        public static HtmlString ITSMPortalControl(this HtmlHelper htmlHelper, string propertyName, string contolType, bool isReadOnly = false, object htmlAttributes = null)
        {
            using (StringWriter sw = new StringWriter())
            {
                if (!propertyName.StartsWith("_"))
                {
                    propertyName = $"'{propertyName}'";
                }

                //Render the control
                var services = htmlHelper.ViewContext.HttpContext.RequestServices;

                // For type "Text" the view name is "_TextControl". It is found through the
                // composite view engine, so the registered view location expanders apply.
                string viewName = $"_{contolType}Control";
                var newActionContext = new ActionContext(
                    htmlHelper.ViewContext.HttpContext,
                    htmlHelper.ViewContext.RouteData,
                    htmlHelper.ViewContext.ActionDescriptor
                );

                var viewEngine = services.GetService(typeof(ICompositeViewEngine)) as CompositeViewEngine;

                ViewEngineResult viewEngineResult = viewEngine.FindView(newActionContext, viewName, isMainPage: false);

                // A missing view throws instead of rendering an empty control.
                if (viewEngineResult.View == null)
                {
                    throw new ArgumentNullException("View", $"Unable to find view '{viewName}'");
                }

                // Hands the partial a copy of the calling view's ViewData, so it sees the same
                // model, with the property name and read-only flag added. Output goes to sw.
                var viewContext = new ViewContext(
                    newActionContext,
                    viewEngineResult.View,
                    new ViewDataDictionary(htmlHelper.ViewContext.ViewData) { ["PropertyName"] = propertyName, ["IsReadOnly"] = isReadOnly },
                    htmlHelper.ViewContext.TempData,
                    sw,
                    new HtmlHelperOptions()
                );

                var renderTask = viewEngineResult.View.RenderAsync(viewContext);
                // Rendering is waited for synchronously because this helper returns an HtmlString,
                // not a Task. Afterwards sw holds the complete output.
                renderTask.Wait();

                // Wrap in a div
                var span = new TagBuilder("div");
                span.TagRenderMode = TagRenderMode.Normal;
                span.MergeAttributes(HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes));
                // Caller classes are kept and the control classes appended. For example, class
                // "wide" with type "Text" gives "wide formcontrol textcontrol".
                if (span.Attributes.ContainsKey("class"))
                {
                    span.Attributes["class"] = span.Attributes["class"] + " formcontrol " + contolType.ToLower() + "control";
                }
                else
                {
                    span.Attributes.Add("class", "formcontrol " + contolType.ToLower() + "control");
                }

                span.InnerHtml.AppendHtml(sw.GetStringBuilder().ToString());

                using (StringWriter tagWriter = new StringWriter())
                {
                    span.WriteTo(tagWriter, HtmlEncoder.Default);
                    return new HtmlString(tagWriter.ToString());
                }
            }
        }
    }
}
