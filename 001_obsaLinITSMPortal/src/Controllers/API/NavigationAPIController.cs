using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Shared;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers;

namespace obsaLin.ITSMPortal.Controllers.API
{
    [Route("api/[controller]")]
    [ResponseCache(NoStore = true)]
    public class NavigationAPIController : Controller
    {
        private ISdkService sdkService;
        private IImageCacheStore imageCache;

        public NavigationAPIController(Models.SDK.ISdkService sdkService, IImageCacheStore imageCache)
        {
            this.sdkService = sdkService;
            this.imageCache = imageCache;
        }

        /// <summary>
        /// Load all folders, which are added to the handover folder, as json object.
        /// </summary>
        /// <param name="folderId">the GUID for the handover folder</param>
        /// <param name="viewOnly">true, if the SCSM client has the prefiliter 'Filter by only views settings in the handover folder' is set. Otherwise, false</param>
        /// <returns></returns>
        [HttpGet("[action]/{folderId}")]
        public EMObject LoadFolders(Guid folderId, [FromQuery]bool viewOnly = false)
        {
            using (new Tracer())
            {
                // An empty id returns null and skips the impersonated SDK call.
                if (folderId == Guid.Empty) {
                    return null;
                }

                Stopwatch measure = Stopwatch.StartNew();
                // The tree is built under the caller's identity, so it holds only what that user
                // may see.
                return this.sdkService.RunImpersonated(
                    () =>
                    {
                        // The wrapper is created but never read in this method.
                        EMOWraperPortal emoWrapper = new EMOWraperPortal(this.sdkService, true, false);
                        PresentationTreeBuilder menu = new PresentationTreeBuilder(this.sdkService, this.imageCache);
                        EMObject toReturn;
                        // The favorites id is virtual and is answered from the user's favorite
                        // views, not from a folder.
                        if (folderId == Constants.Folder_Favorites)
                        {
                            toReturn = menu.GetFavoriteViews();
                        }
                        else
                        {
                            toReturn = menu.GetFolderContent(folderId, viewOnly);
                        }
                        // The elapsed time is measured but never reported.
                        measure.Stop();
                        return toReturn;
                    });
            }
        }

        /// <summary>
        /// Get the image for a view as png format.
        /// The image is taken from the ManagementPackViewSetting.
        /// </summary>
        /// <param name="id">the GUID from the view</param>
        /// <returns></returns>
        [HttpGet("[action]/{id}")]
        public ActionResult GetViewImage(Guid id)
        {
            using (new Tracer())
            {
                // Uses the 32x32 icon and falls back to 16x16 when the cache returns an empty
                // array; if both are empty, the response is an empty body.
                byte[] image = this.imageCache.GetAsArray<ManagementPackView>(id, Constants.Enum_System_Internal_ManagementPack_Images_u32x32Icon, sdkService);
                if (image.Length == 0)
                {
                    image = this.imageCache.GetAsArray<ManagementPackView>(id, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon, sdkService);
                }

                // FileStreamResult disposes the stream once the response has been written.
                MemoryStream imageStream = new MemoryStream(image);
                return new FileStreamResult(imageStream, "image/png");
            }
        }

        /// <summary>
        /// Load all top folders, which are added to the handover folder, as json object.
        /// </summary>
        /// <returns></returns>
        [HttpGet("[action]")]
        public IList<EMObject> LoadRootFolders()
        {
            // Same impersonation as LoadFolders: the root folders depend on the current user's
            // rights.
            return this.sdkService.RunImpersonated(
                () =>
                {
                    Stopwatch measure = Stopwatch.StartNew();
                    EMOWraperPortal emoWrapper = new EMOWraperPortal(this.sdkService, true, false);
                    PresentationTreeBuilder menu = new PresentationTreeBuilder(this.sdkService, this.imageCache);
                    var toReturn = menu.GetRootFolders();
                    measure.Stop();
                    return toReturn;
                });
        }
    }
}
