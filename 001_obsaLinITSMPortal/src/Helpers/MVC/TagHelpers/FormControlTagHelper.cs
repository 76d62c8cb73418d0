using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using obsaLin.ITSMPortal.Helpers.dotnet;
using Microsoft.AspNetCore.Http;
using Jaldania.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.MVC;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    /// <summary>
    /// Base class of a form control
    /// </summary>
    public abstract class FormControlTagHelper : TagHelper
    {
        /// <summary>
        /// The internal constructor means only types in this assembly can derive.
        /// </summary>
        internal FormControlTagHelper()
        {
        }

        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }

        /// <summary>
        /// Defines if the control has a required field
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        /// The Property to show
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// A property name without any special characters
        /// </summary>
        public string PlainProperty
        {
            get
            {
                // Dots are removed and brackets become underscores, so "Items[0].Name" becomes
                // "Items_0_Name". A null Property gives null.
                return this.Property?.Replace(".", "").Replace("[", "_").Replace("]", "_");
            }
        }

        /// <summary>
        /// The Type of the control
        /// </summary>
        public abstract FormControlTypeEnum ControlType { get; }

        /// <summary>
        /// The inner html (from the inner tag helper)
        /// </summary>
        public string InnerHtml { get; private set; }

        /// <summary>
        /// Overrides the inner partial view rendering
        /// </summary>
        public string InnerPartialView { get; set; }

        /// <summary>
        /// The control's header. If not defined, the EMO header will be used. If the EMO is nulll, the Property name.
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// The control's description. If not defined, the EMO description will be used.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The number of columns (1-12) (Default value is 6)
        /// </summary>
        public int ColumnsSpan { get; set; } = 6;

        /// <summary>
        /// Override the default visibility of the header
        /// </summary>
        public bool ShowHeader { get; set; } = true;

        public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {
            await SetContentFromPartialView(output);
        }

        public ViewModeEnum? ViewMode { get; set; }

        public bool ReadOnly { get; set; }

        public string DefaultValue { get; set; }

        /// <summary>
        /// Renders the control's html content
        /// </summary>
        protected async Task SetContentFromPartialView(TagHelperOutput output)
        {
            // Child content is rendered first, so InnerHtml is set before the partial view, which
            // receives this helper as its model, can read it.
            TagHelperContent innerHtml = await output.GetChildContentAsync();
            InnerHtml = innerHtml.GetContent();

            // A null TagName drops the element itself, so only the rendered partial is written.
            output.TagName = null;

            if (this.ViewContext == null)
            {
                throw new ArgumentNullException("ViewContext", "Unable to render form control because the view context not found");
            }

            string rendererHtml = "";
            // For ControlType Text the partial is "textControl". The fallback markup holds a "{0}"
            // placeholder and uses ColumnsSpan as its Bootstrap column width. ViewMode is passed
            // as its name, or "" when unset.
            rendererHtml = await this.ViewContext.RenderPartialView(
                $"{this.ControlType.ToString().ToLower()}Control",
                this, 
                $"<div class='col-md-{ColumnsSpan} alert alert-danger' role='alert'>" +
                "<span class='glyphicon glyphicon-exclamation-sign' aria-hidden='true'></span>" +
                "<span class='sr-only'>Error:</span>" +
                $"View '{{0}}' not found" +
                "</div>" , 
                ViewMode != null ? ViewMode.ToString() : "");

            output.Content.SetHtmlContent(rendererHtml);
        }
    }
}
