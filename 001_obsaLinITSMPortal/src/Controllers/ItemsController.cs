/*
 * Serves the end-user area's item pages: home, folder and view listings, single views and a search
 * page. Each action builds its model through the injected SDK service or SCSMViewParser and
 * renders a named Razor view. Home chooses between a custom landing page and the overview,
 * depending on the portal settings.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace obsaLin.ITSMPortal.Controllers
{
    [Area("EndUser")]
    public class ItemsController : Controller
    {
        private Models.SDK.ISdkService sdkService;
        private IHostingEnvironment env;
        private obsaLin.ITSMPortal.Models.Cache.ICacheHelper cacheHelper;
        private IHttpContextAccessor httpContextAccessor;
        private obsaLin.ITSMPortal.Models.Cache.ITypedMemoryCache<obsaLin.ITSMPortal.Models.SDK.SCSMViewParser> viewCache;
        public ItemsController(Models.SDK.ISdkService sdkService, obsaLin.ITSMPortal.Models.Cache.ITypedMemoryCache<obsaLin.ITSMPortal.Models.SDK.SCSMViewParser> viewCache, IHostingEnvironment env, obsaLin.ITSMPortal.Models.Cache.ICacheHelper cacheHelper, IHttpContextAccessor httpContextAccessor)
        {
            this.sdkService = sdkService;
            this.env = env;
            this.cacheHelper = cacheHelper;
            this.httpContextAccessor = httpContextAccessor;
            this.viewCache = viewCache;
        }

        /// <summary>
        /// When no custom landing page is configured, Home calls Overview directly, so both actions
        /// render the same Home view with the same model.
        /// </summary>
        public ActionResult Home()
        {
            using (new Tracer())
            {
                if (sdkService.PortalSettings.EndUserPortalSettings.UseCustomLandingPage)
                {
                    return View("LandingPage");
                }
                else
                {
                    return Overview();
                }
            }
        }

        public ActionResult Overview()
        {
            using (new Tracer())
            {
                return View("Home", sdkService.GetHomeViews());
            }
        }

        public ActionResult GetFolder(Guid id)
        {
            using (new Tracer(id))
            {
                // The folder model is built fresh on each request, while single views below go
                // through the cache.
                return View("RequestFolders", SCSMViewParser.GetFolderModel(this.sdkService, id));
            }
        }

        public ActionResult GetViews(Guid id)
        {
            using (new Tracer(id))
            {
                return View("RequestFilters", FolderViewsModel.FromId(sdkService, id));
            }
        }

        public ActionResult GetView(Guid id)
        {
            using (new Tracer(id))
            {
                // CreateCached gets or builds the parser through viewCache. GetView and GetWebView
                // share the same cached model and differ only in the Razor view they render.
                SCSMViewParser model = SCSMViewParser.CreateCached(id, sdkService, this.viewCache, false);
                return View("RequestView", model);
            }
        }

        public ActionResult GetWebView(Guid id)
        {
            using (new Tracer(id))
            {
                SCSMViewParser model = SCSMViewParser.CreateCached(id, sdkService, this.viewCache, false);
                return View("WebView", model);
            }
        }

        public ActionResult Search()
        {
            return View("GlobalSearch");
        }
    }
}
