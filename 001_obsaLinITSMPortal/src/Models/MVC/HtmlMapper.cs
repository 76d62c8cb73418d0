/*
 * Entry point for views: the ITSMPortal extension wraps an HtmlHelper in a PortalHtmlExtensions,
 * whose Controls manager builds the portal controls, as in
 * html.ITSMPortal().Controls.ListViewPicker("vm", "Items").
 */
using obsaLin.ITSMPortal.Models.MVC;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace obsaLin.ITSMPortal.Models.MVC
{
    public static class HtmlExtensionManager
    {
        /// <summary>
        /// Each call builds a fresh wrapper and a fresh manager; nothing is kept between calls.
        /// </summary>
        public static PortalHtmlExtensions ITSMPortal(this HtmlHelper html)
        {
            return new PortalHtmlExtensions(html);
        }
    }

    public class PortalHtmlExtensions
    {
        private Controls.PortalControlsManager controls;

        public Controls.PortalControlsManager Controls {
            get { return controls; }
            set { controls = value; }
        }

        public PortalHtmlExtensions(HtmlHelper html)
        {
            controls = new Controls.PortalControlsManager(html);
        }
    }
}
