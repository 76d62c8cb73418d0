#region Usings

using obsaLin.ITSMPortal.Helpers.dotnet;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

#endregion Usings

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public static class HtmlUiHelpers
    {
        /// <summary>
        /// Gets "active" or an empty string based upon the current view being active
        /// 
        /// Used for "Active" CSS class
        /// </summary>
        public static string IsActive(this IHtmlHelper html, string controller = null, string action = null)
        {
            // Get active class 
            var active = "active";

            // Target controller and action
            string routeAction = (string)html.ViewContext.RouteData.Values["action"];
            string routeController = (string)html.ViewContext.RouteData.Values["controller"];

            if (String.IsNullOrEmpty(controller)) controller = routeController;
            if (String.IsNullOrEmpty(action)) action = routeAction;

            // Match?   
            if (controller != routeController
             || action != routeAction)
                return String.Empty;

            return active;
        }

        /// <summary>
        /// Gets the page version from the version cookie, or a new one if caching is disabled or no cookie is set
        /// </summary>
        public static string GetPageVersion(this IHtmlHelper html)
        {
            // The version cookie is reused unless HeaderIsNoCache reports true or the cookie is
            // missing or empty. Otherwise a value from the current UTC file time (100-ns ticks) is
            // returned, so each uncached page gets a new one.
            if (!html.ViewContext.HttpContext.Request.HeaderIsNoCache()
                && !string.IsNullOrEmpty(html.ViewContext.HttpContext.Request.Cookies["obsalin:version"]))
            { 
                return html.ViewContext.HttpContext.Request.Cookies["obsalin:version"];
            }
            else
            {
                return DateTime.UtcNow.ToFileTime().ToString();
            }
        }
    }
}
