/*
 * An admin controller that shows every managed cache on one page and lets an administrator reset
 * or refresh each one through the shared ICacheManagable contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers.CacheManagement;
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Models.Settings;

namespace obsaLin.ITSMPortal.Controllers.Admin
{
    [Area("Admin")]
    public class CacheController : Controller
    {
        private readonly IImageCacheStore _imageCacheStorage;
        private readonly ICacheHelper _cacheHelper;
        private readonly ITypedMemoryCache<FormModel> _formModelCache;
        private readonly ITypedMemoryCache<SCSMViewParser> _viewCache;
        private readonly ITypedMemoryCache<RequestOfferingHandler> _roCache;
        private readonly List<ICacheManagable> caches;

        public CacheController(IImageCacheStore imageCacheStorage, ITypedMemoryCache<FormModel> formModelCache, ITypedMemoryCache<SCSMViewParser> viewCache, ITypedMemoryCache<RequestOfferingHandler> roCache, ICacheHelper cacheHelper, IEmgCache emgCache)
        {
            _imageCacheStorage = imageCacheStorage;
            _formModelCache = formModelCache;
            _viewCache = viewCache;
            _roCache = roCache;
            _cacheHelper = cacheHelper;

            // The order in this list sets the index that Reset and Refresh accept: 0 is the image
            // cache, 1 the form models, 2 the views, 3 the request offerings, 4 the cache helper
            // and 5 the emg cache.
            caches = new List<ICacheManagable>()
            {
                _imageCacheStorage,
                _formModelCache,
                _viewCache,
                _roCache,
                _cacheHelper,
                emgCache
            };
        }

        public ActionResult Index()
        {
            return View("CacheStateSummary", caches);
        }

        [HttpPost]
        public async Task<bool> Reset(int i)
        {
            // i indexes the caches list. A value outside 0–5 throws ArgumentOutOfRangeException
            // from the List indexer.
            return await caches[i].ResetCache();
        }

        [HttpPost]
        public async Task<bool> Refresh(int i)
        {
            return await caches[i].RefreshCache();
        }
    }
}
