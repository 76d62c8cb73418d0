/*
 * Renders a Razor view named by the URL segment that follows CustomViews.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace obsaLin.ITSMPortal.Controllers.Other
{
    public class CustomViewsController : Controller
    {
        [Route("CustomViews/{viewName}")]
        public ActionResult GetScript(string viewName)
        {
            // Encoding turns characters such as '/' into escapes, so the name cannot form a view
            // path.
            viewName = WebUtility.UrlEncode(viewName);
            return View(viewName);
        }

    }
}
