/*
 * View location expander that puts override locations ahead of the standard ones: each format with
 * "_custom" appended to the view name, then with the current theme name appended, then the
 * originals, then fixed Controls folders. Razor searches the list in order, so the first file
 * found wins.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class CustomViewLocationExapnder : IViewLocationExpander
    {
        public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
        {
            List<string> locationFormats = new List<string>();
            IEnumerable<string> cvind = viewLocations.Select(path => path.Replace("{0}", "{0}_custom"));
            locationFormats.AddRange(cvind);

            ISdkService _sdkService = (ISdkService)context.ActionContext.HttpContext.RequestServices.GetService(typeof(ISdkService));
            // The theme variant is skipped when no ISdkService is registered for the request; with
            // theme "dark", {0} becomes {0}_dark.
            if (_sdkService!=null)
            {
                IEnumerable<string> cind = viewLocations.Select(path => path.Replace("{0}", $"{{0}}_{_sdkService.PortalSettings.ThemeName}"));
                locationFormats.AddRange(cind);
            }
            
            
            locationFormats.AddRange(viewLocations);
            // Add default locations

            locationFormats.Add("/Areas/{2}/Views/Controls/{0}_custom.cshtml");
            locationFormats.Add("/Areas/{2}/Views/Controls/{0}.cshtml");
            locationFormats.Add("/Views/Controls/{0}_custom.cshtml");
            locationFormats.Add("/Views/Controls/{0}.cshtml");

            return locationFormats;
        }

        public void PopulateValues(ViewLocationExpanderContext context)
        {
        }
    }
}
