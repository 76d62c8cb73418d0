/*
 * Emits the itx-keepalive element with an interval attribute, but only for non-anonymous sessions
 * using forms authentication. A configured KeepAliveInterval of -1 suppresses the element
 * entirely. A value of 0 keeps the Interval from markup or its default, and any other value
 * replaces it.
 */
namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Html;
    using Helpers.Security;
    using Helpers.dotnet;
    using Models.SDK;

    [HtmlTargetElement("itx-keepalive", TagStructure = TagStructure.WithoutEndTag)]
    public class KeepAliveTagHelper : TagHelper
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISdkService sdkService;
        
        /// <summary>
        /// Can be set from markup, but any non-zero configured interval overrides it.
        /// </summary>
        public int Interval { get; set; } = 10;

        public KeepAliveTagHelper(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            sdkService = this.httpContextAccessor.GetService<ISdkService>();
        }
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // Any one of these conditions removes the element and its attributes from the page.
            if (sdkService.PortalSettings.AuthenticationMethod != AuthenticationMethodEnum.FormsAuthentication || sdkService.IsAnonymous || sdkService.PortalSettings.KeepAliveInterval == -1)
            {
                output.SuppressOutput();
                return;
            }

            if (sdkService.PortalSettings.KeepAliveInterval != 0)
            {
                Interval = sdkService.PortalSettings.KeepAliveInterval;
            }
            
            // The tag name is left unchanged, so the element keeps its own name and gains the
            // interval attribute.
            output.Attributes.Add("interval", Interval);
        }
    }
}
