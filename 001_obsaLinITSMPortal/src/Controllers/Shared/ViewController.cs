/*
 * Renders an analyst view page. Open gets a SCSMViewParser for the view id through the shared
 * typed cache and renders the Razor view named by the parser, with the parser as its model.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Configuration;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.Security.Principal;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace obsaLin.ITSMPortal.Controllers.Shared
{
    [Area("Analyst")]
    public class ViewController : Controller
    {
        #region Constructors

        private ISdkService sdkService;
        private ITypedMemoryCache<SCSMViewParser> viewCache;

        public ViewController(ISdkService sdkService, ITypedMemoryCache<SCSMViewParser> viewCache)
        {
            this.sdkService = sdkService;
            this.viewCache = viewCache;
        }
        #endregion

        [ResponseCache(NoStore = true)]
        public ActionResult Open(Guid id, [FromQuery] bool IsSideView = false)
        {

            // CreateCached receives the view id, the SDK service, the shared parser cache and the
            // side-view flag.
            var viewParser = SCSMViewParser.CreateCached(id, sdkService, viewCache, IsSideView);

            // CustomViewType chooses the Razor view, so different view types can use different
            // pages with the same parser model.
            return (View(viewParser.CustomViewType, viewParser));

        }
    }
}
