/*
 * Renders the control for switching between the end-user and analyst portals, based on the current
 * route area and the license. Nothing is rendered for anonymous users, when the cached model is
 * end-user only, or when the license is in free mode. The EndUser area renders the
 * "modeselectorControl" partial view. The Analyst area renders a single link to /EndUser. Any
 * other area gets a dropdown listing each portal the license allows.
 */
namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.Extensions.Localization;
    using Models.MVC;
    using dotnet;
    using System;
    using Licensing;
    using Models.SDK;
    using SDK;

    [HtmlTargetElement("itx-modeselector", TagStructure = TagStructure.WithoutEndTag)]
    public class ModeselectorTagHelper : TagHelper
    {
        IStringLocalizer<GlobalStrings> globalLocalizer;
        ISdkService sdkService;
        readonly IEmgCache _emgCache;

        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }

        /// <summary>
        /// All three dependencies come from constructor injection.
        /// </summary>
        public ModeselectorTagHelper(IStringLocalizer<GlobalStrings> globalLocalizer, ISdkService sdkService, IEmgCache emgCache)
        {
            this.globalLocalizer = globalLocalizer;
            this.sdkService = sdkService;
            _emgCache = emgCache;
        }

        /// <summary>
        /// Runs synchronously, so all output is written before the tag helper pipeline continues.
        /// </summary>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // An empty tag name drops the element itself, so only the appended content reaches the
            // page.
            output.TagName = "";
            // This is empty outside an area.
            string controller = ViewContext.RouteData.Values["area"]?.ToString() ?? string.Empty;

            // Read before the suppression check, together with the cached model below.
            LicenseModel licenseModel = sdkService.CacheHelper.LicenseModel;

            // The cache is read inside RunImpersonated, and its result supplies the end-user-only
            // flag.
            var emgModel = sdkService.RunImpersonated(() =>
            {
                return _emgCache.Get();
            });

            // These checks run before any area branching, so a suppressed control never renders
            // the partial view.
            if(sdkService.IsAnonymous || emgModel.IsEndUserOnly || licenseModel.IsInFreeMode)
            {
                output.SuppressOutput();
                return;
            }

            if (controller.Equals("EndUser", StringComparison.InvariantCultureIgnoreCase) || controller.Equals("Analyst", StringComparison.InvariantCultureIgnoreCase))
            {
                if (controller.Equals("EndUser", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (ViewContext == null)
                    {
                        throw new ArgumentNullException(nameof(ViewContext),
                            "Unable to render modeselector because the view context was not found");
                    }

                    // The partial receives this tag helper as its model, with fallback markup and
                    // the "EndUser" argument. The call is waited on synchronously, and its result
                    // is appended as HTML.
                    var content2 = ViewContext.RenderPartialView("modeselectorControl", this, "<span>Modeselector not found</span>", "EndUser").GetAwaiter().GetResult();

                    output.Content.AppendHtml(content2);
                }
                else
                {
                    output.Content.AppendHtml(@"<div class=""switch-portal-menu"">");
                    // The localized text becomes the link's title attribute.
                    output.Content.AppendHtml($@"<a class=""btn-title"" href=""/EndUser"" title=""{globalLocalizer["AnalystPortalModeSwitch"]}"" target=""_self""><i class=""icon-switch""></i></a>");
                    output.Content.AppendHtml(@"</div>");
                }
            }
            else
            {
                output.Content.AppendHtml(@"<div class=""switch-portal-menu"">");
                output.Content.AppendHtml(@"<a data-target=""#"" role=""button"" class=""btn-title"" data-toggle=""dropdown""><i class=""icon-switch""></i></a>");
                output.Content.AppendHtml(@"<ul class=""list-unstyled drop-block"">");

                // A suite license shows both entries. The end-user entry also appears with an
                // end-user license alone.
                if (licenseModel.HasEndUserLicense || licenseModel.HasSuiteLicense)
                {
                    output.Content.AppendHtml($@"<li><a href=""/EndUser"" target=""_self""><i class=""{(controller.Equals("EndUser", StringComparison.InvariantCultureIgnoreCase) ? "fa fa-check" : "")}""></i><span>{globalLocalizer["EndUserPortalMode"]}</span></a></li>");
                }

                // Likewise, the analyst entry appears with an analyst license or a suite license.
                if (licenseModel.HasAnalystLicense || licenseModel.HasSuiteLicense)
                {
                    output.Content.AppendHtml($@"<li><a href=""/Analyst"" target=""_self""><i class=""{(controller.Equals("Analyst", StringComparison.InvariantCultureIgnoreCase) ? "fa fa-check" : "")}""></i><span>{globalLocalizer["AnalystPortalMode"]}</span></a></li>");
                }

                output.Content.AppendHtml(@"</ul>");
                output.Content.AppendHtml(@"</div>");
            }
        }
    }
}
