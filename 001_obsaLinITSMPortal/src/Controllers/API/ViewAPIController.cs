/*
 * Serves portal views over HTTP. It lists the user's favorite views, returns view rows and tree
 * view settings, loads tree children on demand, and adds, removes or checks a favorite flag. Each
 * view endpoint builds its parser with SCSMViewParser.CreateCached from the view id and the shared
 * viewCache, then picks a data builder by the parser's ViewTypeName string. The favorite endpoints
 * query FavoriteView objects by the criteria from GetFavViewCriteria inside
 * sdkService.RunImpersonated, fetching only the ViewId and UserId properties. All actions except
 * ChangeViewFavorite run inside a Tracer using block.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.SDK.TreeView;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Controllers.API
{
    [AllowAnonymousIfEnabled]
    public class ViewAPIController : Controller
    {
        private ISdkService sdkService;
        private IImageCacheStore imageCache;
        private ITypedMemoryCache<SCSMViewParser> viewCache;

        public ViewAPIController(ISdkService sdkService, IImageCacheStore imageCache, ITypedMemoryCache<SCSMViewParser> viewCache)
        {
            this.sdkService = sdkService;
            this.imageCache = imageCache;
            this.viewCache = viewCache;
        }

        [HttpGet]
        public IList<EMObject> FavoriteViews()
        {
            using (new Tracer())
            {
                PresentationTreeBuilder presentationTreeBuilder = new PresentationTreeBuilder(sdkService, imageCache);
                EMObject favoriteViewsEMObject = presentationTreeBuilder.GetFavoriteViews();
                // The cast throws InvalidCastException if the "Views" entry holds anything other
                // than an IList<EMObject>.
                return (IList<EMObject>)favoriteViewsEMObject["Views"];
            }
        }

        [HttpGet]
        public EMObject LoadView(Guid id, int index = 0, int counToFetch = 60)
        {
            using (new Tracer())
            {
                EMOWraperPortal emoWraperPortal = new EMOWraperPortal(sdkService, true, false);
                // index and counToFetch are passed on unchanged, so a request without them asks
                // GetViewEMObject for index 0 and 60 items.
                SCSMViewParser scsmViewParser = SCSMViewParser.CreateCached(id, sdkService, viewCache, false);
                // This endpoint runs the parser call under RunImpersonated, while the GetViewData
                // endpoints call their parser directly.
                EMObject eMObject = sdkService.RunImpersonated(() => scsmViewParser.GetViewEMObject(index, counToFetch));
                return eMObject;
            }
        }

        [HttpGet("[controller]/[action]/{viewId}")]
        [ResponseCache(NoStore = true)]
        public ejDataModel<EMObject> GetViewData([FromRoute]Guid viewId, ODataQueryParams queryParams)
        {
            using (new Tracer())
            {
                // A route value of all zeros, or one that does not bind as a Guid, leaves viewId
                // as Guid.Empty, so it is rejected here before any parser is built.
                if (viewId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide view id", "viewId");
                }

                SCSMViewParser scsmViewParser = SCSMViewParser.CreateCached(viewId, sdkService, viewCache, false);
                // The type names are compared exactly and case-sensitively. The calendar and tree
                // builders receive the raw Request.Query along with the parsed queryParams. Any
                // other type name, null included, falls through to the plain GetViewEMObject.
                if (scsmViewParser.ViewTypeName == "obsalin.WorkItemCalendarViewType")
                {
                    return scsmViewParser.GetWICalendarViewEMObject(Request.Query, queryParams);
                }
                else if (scsmViewParser.ViewTypeName == "obsalin.TreeViewViewType")
                {
                    return scsmViewParser.GetTreeViewEMObject(Request.Query, queryParams);
                }
                else
                {
                    return scsmViewParser.GetViewEMObject(queryParams);
                }
            }
        }

        public TreeViewConfiguration GetTreeViewConfiguration([FromRoute]Guid viewId)
        {
            using (new Tracer())
            {
                if (viewId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide view id", "viewId");
                }

                // The configuration is returned without checking ViewTypeName, unlike the POST
                // GetViewData overload.
                SCSMViewParser scsmViewParser = SCSMViewParser.CreateCached(viewId, sdkService, viewCache, false);
                return scsmViewParser.GetTreeViewConfig();
            }
        }

        // Used for loading children for treeviews lazily
        [HttpPost("[controller]/[action]/{viewId}")]
        [ResponseCache(NoStore = true)]
        public ejDataModel<EMObject> GetViewData([FromRoute]Guid viewId, [FromBody]TreeViewChildRequestModel model)
        {
            using (new Tracer())
            {
                if (viewId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide view id", "viewId");
                }

                SCSMViewParser scsmViewParser = SCSMViewParser.CreateCached(viewId, sdkService, viewCache, false);
                // This overload has the same name as the GET action and is told apart by the HTTP
                // verb and the request body. It refuses every view type except the tree type.
                if (scsmViewParser.ViewTypeName != "obsalin.TreeViewViewType")
                {
                    throw new Exception("This endpoint only used for obsalin.TreeViewViewType");
                }

                return scsmViewParser.GetTreeViewChildEMObject(model);
            }
        }

        /// <summary>
        /// Unlike the GetViewData routes, this route carries the api/ prefix.
        /// </summary>
        [HttpGet("api/[controller]/[action]/{viewId}")]
        public string GetViewType([FromRoute]Guid viewId)
        {
            using (new Tracer())
            {
                if (viewId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide view id", "viewId");
                }

                SCSMViewParser scsmViewParser = SCSMViewParser.CreateCached(viewId, sdkService, viewCache, false);
                return scsmViewParser.ViewTypeName;
            }
        }

        [HttpPost]
        public ActionResult ChangeViewFavorite([FromQuery]Guid viewId, [FromQuery]int ordinal)
        {
            // Set inside the impersonated delegate and returned once RunImpersonated completes.
            StatusCodeResult retStatus = null;

            sdkService.RunImpersonated(() =>
            {
                // The action toggles the favorite: if a FavoriteView object matches the criteria
                // it is deleted (204), and if none does, one is created (201).
                var criteria = sdkService.GetFavViewCriteria(viewId);

                var objQueryOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                objQueryOptions.AddPropertyToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView, sdkService.MG]["ViewId"]);
                objQueryOptions.AddPropertyToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView, sdkService.MG]["UserId"]);
                var reader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, objQueryOptions);

                // Only the first match is used, so any further matching favorites stay untouched
                // by this call.
                EnterpriseManagementObjectProjection emopFavView = reader.FirstOrDefault();

                if (emopFavView == null)
                {
                    emopFavView = new EnterpriseManagementObjectProjection(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView]);
                    emopFavView.Object[null, "ViewId"].Value = viewId;
                    emopFavView.Object[null, "UserId"].Value = sdkService.CacheHelper.EMOCurrentUser.Object.Id;
                    emopFavView.Object[null, "ViewOrdinal"].Value = reader.Count + 1;
                    // Links the new favorite to the current user through the UserHasPreference
                    // relationship, with the user on the source end. Commit then writes the whole
                    // projection in one step.
                    emopFavView.Add(sdkService.CacheHelper.EMOCurrentUser, sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_UserHasPreference, sdkService.MG].Source);
                    emopFavView.Commit();
                    retStatus = new StatusCodeResult(StatusCodes.Status201Created);
                }
                else
                {
                    // Removes the projection's root FavoriteView object, not the user it is linked
                    // to.
                    sdkService.RemoveEmo(emopFavView.Object);
                    retStatus = new StatusCodeResult(StatusCodes.Status204NoContent);
                }
            });

            return retStatus;
        }

        /// <summary>
        /// Uses the same criteria and retrieved properties as ChangeViewFavorite, so both endpoints
        /// agree on whether a view counts as a favorite.
        /// </summary>
        [ResponseCache(NoStore = true)]
        public bool IsFavoriteView(Guid viewId)
        {
            using (new Tracer(viewId))
            {
                EnterpriseManagementObjectProjection emopFavView = null;

                sdkService.RunImpersonated(() =>
                {
                    var criteria = sdkService.GetFavViewCriteria(viewId);

                    var objQueryOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                    objQueryOptions.AddPropertyToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView, sdkService.MG]["ViewId"]);
                    objQueryOptions.AddPropertyToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView, sdkService.MG]["UserId"]);

                    emopFavView = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, objQueryOptions).FirstOrDefault();
                });

                // The result is true only when the reader yields at least one matching
                // FavoriteView.
                return (emopFavView != null);
            }
        }
    }
}
