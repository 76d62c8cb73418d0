/*
 * Builds the navigation data the analyst portal shows from console folders and views, and turns
 * publish choices back into management pack changes. The read paths (GetRootFolders,
 * GetFolderContent, GetFavoriteViews and BuildPlainFolderTree) query sdkService.MG inside
 * sdkService.RunImpersonated. They shape each folder or view into an EMObject dictionary with
 * DisplayName, Name and Id, plus cached ImageData where asked. A folder or view counts as
 * published when it carries a category whose value is the published-view enumeration loaded in the
 * constructor. PublishViews adds such categories or marks them PendingDelete, collects the touched
 * packs and commits them at the end. The enumeration, configuration pack and ignore list loaded in
 * the constructor are shared by every later call.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public class PresentationTreeBuilder
    {
        private IImageCacheStore imageCacheStorage;
        private ISdkService sdkService;
        private EMObject emFolders = new EMObject();
        /// <summary>
        /// Enumeration value stored in each publish category; it is loaded once here and reused by
        /// CreatePublishCategory.
        /// </summary>
        private ManagementPackEnumeration publishViewEnum;
        /// <summary>
        /// Pack that receives new publish categories when the element's own pack is sealed.
        /// </summary>
        private ManagementPack configMp;
        /// <summary>
        /// Ids of folders and views that BuildPlainFolderTree and its helpers leave out.
        /// </summary>
        private Guid[] foldersAndViewsIgnore;

        public PresentationTreeBuilder(ISdkService sdkService, IImageCacheStore imageStore)
        {
            this.sdkService = sdkService;
            this.imageCacheStorage = imageStore;
            if (imageCacheStorage == null)
            {
                throw new ArgumentNullException("imageCacheStorage", "IImageCacheStore not found in service container.");
            }

            publishViewEnum = sdkService.MG.EntityTypes.GetEnumeration(Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView);
            configMp = sdkService.MG.ManagementPacks.GetManagementPack(Constants.MP_obsaLin_ITSMPortal_Analyst_Configuration);
            // Falls back to the default ignore list only when the admin list has length 0. A
            // non-empty admin list replaces the defaults entirely rather than adding to them.
            foldersAndViewsIgnore = sdkService.PortalSettings.AdminIgnoreFoldersAndViews.Length == 0 ? sdkService.PortalSettings.DefaultAdminIgnoreFoldersAndViews : sdkService.PortalSettings.AdminIgnoreFoldersAndViews;
        }

        /// <summary>
        /// Returns the top navigation level: the synthetic favorites entry first, then each
        /// published folder directly under the console root, with a 32x32 icon when one is cached.
        /// </summary>
        public IList<EMObject> GetRootFolders()
        {
            using (Tracer tracer = new Tracer())
            {
                List<EMObject> retList = new List<EMObject>();
                sdkService.RunImpersonated(delegate
                {
                    //favorites folder
                    retList.Add(CreateFavoriteFolderObject());

                    // Only folders carrying the published-view category are fetched, so
                    // unpublished root folders never reach this list.
                    IList<ManagementPackFolder> folders = sdkService.MG.Presentation.GetFolders(new ManagementPackFolderCriteria($"ParentFolder = '{Constants.Folder_ServiceManager_Console_RootFolder}' and Category in ('{Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView}')"));

                    foreach (ManagementPackFolder folder in folders)
                    {
                        EMObject folderObject = CreateFolderObject(folder, Constants.Enum_System_Internal_ManagementPack_Images_u32x32Icon);

                        List<ManagementPackFolder> subFolders = GetSubFoldersOrdered(folder.Id).ToList();
                        // A root folder with exactly one published subfolder takes that
                        // subfolder's Id, so opening it lands one level down. With zero or several
                        // subfolders it keeps its own Id. DisplayName, Name and image still come
                        // from the root folder.
                        if (subFolders.Count == 1)
                        {
                            folderObject["Id"] = subFolders.FirstOrDefault()?.Id;
                        }

                        retList.Add(folderObject);
                    }
                });

                return retList;
            }
        }

        /// <summary>
        /// Builds one folder's page: its published subfolders with their own subfolders and views
        /// (skipped when viewOnly), the folder's published views, and the folder itself as
        /// ParentFolder.
        /// </summary>
        public EMObject GetFolderContent(Guid parentFolderId, bool viewOnly)
        {
            using (Tracer tracer = new Tracer(memberParameters: $"parentFolderId: {parentFolderId}, viewOnly: {viewOnly}"))
            using (new PerfTracer(nameof(GetFolderContent), memberParameters: parentFolderId))
            {
                EMObject retObject = new EMObject();
                sdkService.RunImpersonated(() =>
                {
                    ManagementPackFolder parentFolder = sdkService.MG.Presentation.GetFolder(parentFolderId);

                    if (!viewOnly)
                    {
                        ParallelQuery<ManagementPackFolder> subFolders = null;
                        using (PerfTracer perfTrace7 = new PerfTracer("_GetSubFolder", memberParameters: parentFolderId))
                        {
                            // AsParallel lets the per-subfolder work below, which issues further
                            // queries for each subfolder, run concurrently.
                            subFolders = GetSubFoldersOrdered(parentFolderId).AsParallel();
                        }

                        List<Task> tasks = new List<Task>();
                        // ConcurrentBag is needed because ForAll adds from several threads. It
                        // keeps no order, which is why the folders are sorted by DisplayName
                        // before being stored.
                        ConcurrentBag<EMObject> subFolderObjects = new ConcurrentBag<EMObject>();

                        using (PerfTracer perfTrace = new PerfTracer("_ProcessSubFolders"))
                        {
                            subFolders.ForAll(subFolder =>
                            {
                                using (PerfTracer perfTrace2 = new PerfTracer("_ProcessSubFolder", memberParameters: subFolder.Name))
                                {
                                    EMObject subFolderObject = CreateFolderObject(subFolder, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon);
                                    perfTrace2.WriteMark("_CreateFolderObject");

                                    // Second-level folders carry only DisplayName, Name, Id and
                                    // icon, not their own contents.
                                    List<EMObject> subFolders2 = GetSubFoldersOrdered(subFolder.Id).Select(f => CreateFolderObject(f, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon)).ToList();
                                    subFolderObject.Add("SubFolders", subFolders2);

                                    perfTrace2.WriteMark("_GetSubFoldersOrdered");

                                    List<EMObject> subViews = GetSubViewsOrdered(subFolder).Select(v => BuildViewObject(v)).ToList();
                                    subFolderObject.Add("SubViews", subViews);

                                    perfTrace2.WriteMark("_GetSubViewsOrdered");

                                    // A subfolder with no published views and no published
                                    // subfolders is dropped, so a subfolder with 0 views and 0
                                    // children never appears.
                                    if (subViews.Count > 0 || subFolders2.Count > 0)
                                    {
                                        subFolderObjects.Add(subFolderObject);
                                    }
                                }
                            });
                        }

                        // The Folders key is present only when viewOnly is false.
                        retObject.Add("Folders", subFolderObjects.OrderBy(f => (string)f["DisplayName"]).ToList());
                    }

                    using (PerfTracer perfTrace3 = new PerfTracer("_GetSubViewsOrdered"))
                    {
                        // The parent folder's own views are filled in both modes.
                        retObject.Add("Views", GetSubViewsOrdered(parentFolder).Select(v => BuildViewObject(v)));
                    }

                    retObject.Add("ParentFolder", CreateFolderObject(parentFolder, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon));
                });

                return retObject;
            }
        }

        /// <summary>
        /// Queries the published child folders of parentFolderId and returns them ordered by
        /// DisplayName.
        /// </summary>
        private IOrderedEnumerable<ManagementPackFolder> GetSubFoldersOrdered(Guid parentFolderId)
        {
            using (Tracer tracer = new Tracer(memberParameters: parentFolderId))
            {
                IList<ManagementPackFolder> subFolders = null;
                subFolders = sdkService.MG.Presentation.GetFolders(new ManagementPackFolderCriteria($"ParentFolder = '{parentFolderId}' and Category in ('{Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView}')"));

                return subFolders.OrderBy(f => f.DisplayName);
            }
        }

        private IOrderedEnumerable<ManagementPackView> GetSubViewsOrdered(ManagementPackFolder parentFolder)
        {
            ManagementPackElementCollection<ManagementPackView> views = null;
            views = parentFolder.GetItems<ManagementPackView>();

            // A view qualifies when any of its categories has the published-view enumeration as
            // its value. The folder's other views are filtered out before sorting by DisplayName.
            return views.Where(v => v.GetCategories().Where(v2 => v2.Value.Id == Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView).Count() > 0).OrderBy(v => v.DisplayName);
        }

        /// <summary>
        /// Returns the current user's favorite views wrapped like a folder page, or null when no
        /// user projection matches the token criteria.
        /// </summary>
        public EMObject GetFavoriteViews()
        {
            using (Tracer tracer = new Tracer())
            {
                EnterpriseManagementObjectProjection emopUser = null;
                ConcurrentBag<EMObject> views = new ConcurrentBag<EMObject>();

                sdkService.RunImpersonated(() =>
                {
                    //get current user
                    var projectionCriteria = new ObjectProjectionCriteria(Constants.CriteriaGetCurrentUserByToken, sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_UserWithFavoriteViews], sdkService.MG);
                    IObjectProjectionReader<EnterpriseManagementObject> UserProjectionReader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(projectionCriteria, ObjectQueryOptions.Default);

                    // Only the first matching projection is used.
                    emopUser = UserProjectionReader.FirstOrDefault();
                });

                if (emopUser == null)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Projection for current user not found, can't get favorites views");
                    return null;
                }

                sdkService.RunImpersonated(() =>
                {
                    // Each preference target holds a ViewId and a ViewOrdinal. The ordinal order
                    // is lost once ForAll runs in parallel, so the final order comes from
                    // EMObjectComparer below.
                    emopUser[sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_UserHasPreference].Target].OrderBy(pref => (int)pref.Object[null, "ViewOrdinal"].Value).Select(pref => (Guid)pref.Object[null, "ViewId"].Value).AsParallel().ForAll(viewId =>
                    {
                        // A failing lookup skips only that favorite; the remaining favorites are
                        // still returned.
                        try
                        {
                            ManagementPackView view = sdkService.MG.Presentation.GetView(viewId);
                            views.Add(BuildViewObject(view));
                        }
                        catch (Exception ex)
                        {
                            tracer.WriteExceptionTrace(ex, "Unable to get view for favorite. It could be removed or user has no access");
                        }
                    });
                });

                List<EMObject> retViews = views.ToList();
                retViews.Sort(new EMObjectComparer());

                EMObject retObj = new EMObject();
                retObj.Add("Views", retViews);
                retObj.Add("ParentFolder", CreateFavoriteFolderObject());

                return retObj;
            }
        }

        /// <summary>
        /// Builds the shared DisplayName/Name/Id entry, falling back to Name when DisplayName is
        /// null. Category selects the icon size and is ignored when withImage is false.
        /// </summary>
        private EMObject CreateFolderObject(ManagementPackFolder mpFolder, Guid category, bool withImage = true)
        {
            using (Tracer tracer = new Tracer())
            {
                EMObject folderObject = new EMObject();
                folderObject.Add("DisplayName", mpFolder.DisplayName ?? mpFolder.Name);
                folderObject.Add("Name", mpFolder.Name);
                folderObject.Add("Id", mpFolder.Id);
                if (withImage)
                {
                    ProcessImage(mpFolder, folderObject, category);
                }
                return folderObject;
            }
        }

        private EMObject CreateFavoriteFolderObject()
        {
            using (Tracer tracer = new Tracer())
            {
                EMObject folderObject = new EMObject();
                folderObject.Add("DisplayName", sdkService.GlobalLocalizer["FavoriteFolder"]);
                folderObject.Add("Name", "_favorites");
                folderObject.Add("Id", Constants.Folder_Favorites);
                // Favorites always carry an empty ImageData, whereas a real folder without a
                // cached image has no ImageData key at all.
                folderObject.Add("ImageData", "");
                return folderObject;
            }
        }

        /// <summary>
        /// Looks up the cached image for the element under the given icon category. ImageData is
        /// added only for a non-empty result, so a cache miss leaves the key absent.
        /// </summary>
        private void ProcessImage(ManagementPackElement element, EMObject elementObject, Guid category)
        {
            using (Tracer tracer = new Tracer())
            {
                string imageFromCache = imageCacheStorage.GetByCategory(element, category);
                if (!string.IsNullOrEmpty(imageFromCache))
                {
                    elementObject.Add("ImageData", imageFromCache);
                }
            }
        }

        /// <summary>
        /// Uses the same key layout as CreateFolderObject with the 16x16 icon. It also accepts
        /// folders, which PublishViews relies on when reporting published folders.
        /// </summary>
        private EMObject BuildViewObject(ManagementPackElement viewItem, bool withImage = true)
        {
            EMObject viewObj = new EMObject();
            viewObj.Add("DisplayName", viewItem.DisplayName ?? viewItem.Name);
            viewObj.Add("Name", viewItem.Name);
            viewObj.Add("Id", viewItem.Id);

            if (withImage)
            {
                ProcessImage(viewItem, viewObj, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon);
            }

            return viewObj;
        }

        /// <summary>
        /// Starts the admin tree at the console root.
        /// </summary>
        public List<EMObject> BuildPlainFolderTree()
        {
            return BuildPlainFolderTree(Constants.Folder_ServiceManager_Console_RootFolder);
        }

        /// <summary>
        /// Returns the whole hierarchy under folderId as a flat list without images. Every folder
        /// and view entry carries IsPublished. All entries except the top-level folders carry
        /// ParentFolderId, so the tree can be rebuilt from the list.
        /// </summary>
        public List<EMObject> BuildPlainFolderTree(Guid folderId)
        {
            using (Tracer tracer = new Tracer())
            {
                List<EMObject> folderTree = new List<EMObject>();

                sdkService.RunImpersonated(() =>
                {
                    HierarchyNode<ManagementPackFolder> folderHierarchy = sdkService.MG.Presentation.GetFolderHierarchy(folderId);

                    // Top-level children keep the hierarchy's order and get no ParentFolderId;
                    // deeper levels are sorted in BuildFolderTreeInternal.
                    foreach (HierarchyNode<ManagementPackFolder> childNode in folderHierarchy.ChildNodes)
                    {
                        if (!foldersAndViewsIgnore.Contains(childNode.Item.Id))
                        {
                            // Entries are appended post-order: descendants first, then this
                            // folder's views, then the folder itself, so each folder follows all
                            // of its contents in the list.
                            folderTree.AddRange(BuildFolderTreeInternal(childNode));
                            List<EMObject> viewTree = BuilderViewTree(childNode);
                            folderTree.AddRange(viewTree);
                            EMObject folderObject = CreateFolderObject(childNode.Item, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon, false);
                            folderObject.Add("IsPublished", childNode.Item.GetCategories().Where(cat => cat.Value.Id == Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView).Count() > 0);
                            folderTree.Add(folderObject);
                        }
                    }
                });

                return folderTree;
            }
        }

        /// <summary>
        /// Recursively flattens the children of folderTree, skipping each ignored folder together
        /// with its whole subtree.
        /// </summary>
        private List<EMObject> BuildFolderTreeInternal(HierarchyNode<ManagementPackFolder> folderTree)
        {
            using (Tracer tracer = new Tracer())
            {
                List<EMObject> subFolderObjects = new List<EMObject>();

                // Guards direct calls; the loop below already filters ignored children before
                // recursing.
                if (foldersAndViewsIgnore.Contains(folderTree.Item.Id))
                {
                    return subFolderObjects;
                }

                foreach (HierarchyNode<ManagementPackFolder> subFolder in folderTree.ChildNodes.OrderBy(n => n.Item.DisplayName))
                {
                    if (!foldersAndViewsIgnore.Contains(subFolder.Item.Id))
                    {
                        subFolderObjects.AddRange(BuildFolderTreeInternal(subFolder));
                        List<EMObject> viewTree = BuilderViewTree(subFolder);
                        subFolderObjects.AddRange(viewTree);
                        EMObject subFolderObject = CreateFolderObject(subFolder.Item, Constants.Enum_System_Internal_ManagementPack_Images_u16x16Icon, false);
                        subFolderObject.Add("IsPublished", subFolder.Item.GetCategories().Where(cat => cat.Value.Id == Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView).Count() > 0);
                        // Links the entry to its parent so the flat list can be reassembled into a
                        // tree.
                        subFolderObject.Add("ParentFolderId", folderTree.Item.Id);
                        subFolderObjects.Add(subFolderObject);
                    }
                }

                return subFolderObjects;
            }
        }

        /// <summary>
        /// Collects the views held directly in folderTree, unpublished ones included, each marked
        /// with IsPublished and ParentFolderId.
        /// </summary>
        private List<EMObject> BuilderViewTree(HierarchyNode<ManagementPackFolder> folderTree)
        {
            using (Tracer tracer = new Tracer())
            {
                ConcurrentBag<EMObject> views = new ConcurrentBag<EMObject>();
                folderTree.Item.GetItems<ManagementPackView>().AsParallel().ForAll(viewItem =>
               {
                   if (foldersAndViewsIgnore.Contains(viewItem.Id))
                   {
                       return;
                   }
                   // Under the authoring root, views whose Configuration contains that adapter
                   // name are left out of the tree.
                   if (folderTree.Item.Id == Constants.Folder_ServiceManager_Console_Authoring_Root && viewItem.Configuration.Contains("AdapterName=\"dataportal:ManagementPackConsoleTaskClearAdapter\""))
                   {
                       return;
                   }
                   EMObject viewObject = BuildViewObject(viewItem, false);
                   viewObject.Add("IsPublished", viewItem.IsPublishedToPortal());
                   viewObject.Add("ParentFolderId", folderTree.Item.Id);
                   views.Add(viewObject);
               });

                // The bag has no order, so the results are sorted again; the order returned is the
                // one EMObjectComparer defines.
                List<EMObject> retList = views.OrderBy(v => (string)v["DisplayName"]).ToList();
                retList.Sort(new EMObjectComparer());
                return retList;
            }
        }

        /// <summary>
        /// Applies publish and unpublish requests. Each Guid may be a view or a folder; a GetView
        /// call that throws is treated as meaning a folder. Pack changes are gathered in mps and
        /// committed only after both lists are processed. The result lists the elements reported as
        /// published and unpublished, and any failure is rethrown wrapped as "Unable to publish
        /// views".
        /// </summary>
        internal EMObject PublishViews(List<Guid> publishedViews, List<Guid> unpublishedViews)
        {
            using (Tracer tracer = new Tracer())
            {
                try
                {
                    List<EMObject> publishedObjList = new List<EMObject>();
                    List<EMObject> unpublishedObjList = new List<EMObject>();
                    List<ManagementPack> mps = new List<ManagementPack>();

                    foreach (Guid viewId in publishedViews)
                    {
                        //we don't know if this is view or folder, so we need to try get view and if it's not view, then get folder.
                        ManagementPackView viewItem;
                        try
                        {
                            //if this is view
                            viewItem = sdkService.MG.Presentation.GetView(viewId);

                            // An already-published view gets no second category but is still
                            // reported, and its parent folders are still published.
                            if (!viewItem.IsPublishedToPortal())
                            {
                                mps.AddIfNew(CreatePublishCategory(viewItem));
                            }
                            publishedObjList.Add(BuildViewObject(viewItem, false));
                        }
                        catch
                        {
                            //it can be folder
                            try
                            {
                                ManagementPackFolder folder = sdkService.MG.Presentation.GetFolder(viewId);
                                // A folder is published only when it sits directly under the
                                // console root. Other folder Ids, and Ids that are neither a view
                                // nor a folder, are skipped silently.
                                if (folder.ParentFolder.Id == Constants.Folder_ServiceManager_Console_RootFolder)
                                {
                                    PublishFolderWithParents(folder, mps);
                                    publishedObjList.Add(BuildViewObject(folder, false));
                                }
                            }
                            catch
                            {

                            }
                            // Skips the parent-folder step, which applies only to views.
                            continue;
                        }
                        // Publishing a view also publishes each folder that contains it and those
                        // folders' ancestors, so the view is reachable from the root.
                        foreach (Guid parentFolderId in viewItem.ParentFolderIds)
                        {
                            ManagementPackFolder folder = sdkService.MG.Presentation.GetFolder(parentFolderId);
                            PublishFolderWithParents(folder, mps);
                        }
                    }

                    foreach (Guid viewId in unpublishedViews)
                    {
                        ManagementPackView viewItem;

                        try
                        {
                            //if this is view
                            viewItem = sdkService.MG.Presentation.GetView(viewId);
                        }
                        catch
                        {
                            try
                            {
                                ManagementPackFolder folder = sdkService.MG.Presentation.GetFolder(viewId);
                                // The same rule as for publishing: only folders directly under the
                                // console root are unpublished here; anything else is skipped
                                // silently.
                                if (folder.ParentFolder.Id == Constants.Folder_ServiceManager_Console_RootFolder)
                                {
                                    UnpublishElement(folder, mps);
                                    unpublishedObjList.Add(BuildViewObject(folder, false));
                                }
                            }
                            catch
                            {

                            }
                            continue;
                        }

                        UnpublishElement(viewItem, mps);
                        unpublishedObjList.Add(BuildViewObject(viewItem, false));
                    }
                    // Each collected pack is committed once, after all edits, so several
                    // categories added to the same pack are saved together.
                    foreach (ManagementPack mp in mps)
                    {
                        try
                        {
                            mp.AcceptChangesSafe(sdkService.MG);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Unable to save management pack '" + mp.Name + "'", ex);
                        }
                    }

                    var retObj = new EMObject();

                    retObj.Add("PublishedViews", publishedObjList);
                    retObj.Add("UnpublishedViews", unpublishedObjList);

                    return retObj;
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to publish views", ex);
                }
            }
        }

        /// <summary>
        /// Walks up from folder toward the console root, adding a publish category to each
        /// unpublished folder on the way and returning those folders. Recursion ends at a null
        /// folder or at the console root, which is never published itself.
        /// </summary>
        internal List<EMObject> PublishFolderWithParents(ManagementPackFolder folder, List<ManagementPack> mpsToCommit)
        {
            using (Tracer tracer = new Tracer())
            {
                var retList = new List<EMObject>();
                if (folder == null)
                {
                    return retList;
                }
                if (folder.Id == Constants.Folder_ServiceManager_Console_RootFolder)
                {
                    return retList;
                }
                if (!folder.IsPublishedToPortal())
                {
                    retList.Add(CreateFolderObject(folder, Guid.Empty, false));
                    mpsToCommit.AddIfNew(CreatePublishCategory(folder));
                }
                // Ancestors are checked even when this folder is already published, so a missing
                // category higher up is still added.
                var parentFolder = folder.ParentFolder.GetElement();
                retList.AddRange(PublishFolderWithParents(parentFolder, mpsToCommit));
                return retList;
            }
        }

        /// <summary>
        /// Marks the element's publish category PendingDelete and queues its pack, leaving the save
        /// to the caller. For a view, it also unpublishes each containing folder left without
        /// published views and deletes users' favorites that point at the view.
        /// </summary>
        internal void UnpublishElement(ManagementPackElement element, List<ManagementPack> mpsToCommit)
        {
            if (element == null)
            {
                return;
            }
            if (element.Id == Constants.Folder_ServiceManager_Console_RootFolder)
            {
                return;
            }
            var categories = element.GetCategories().Where(cat => cat.Value.Id == Constants.Enum_obsaLin_ITSMPortal_Analyst_PublishedView);
            if (categories.Count() > 0)
            {
                // Only the first matching category is marked for deletion.
                var cat = categories.FirstOrDefault();
                if (cat != null)
                {
                    cat.Status = ManagementPackElementStatus.PendingDelete;
                    mpsToCommit.AddIfNew(cat.GetManagementPack());
                }

                if (element is ManagementPackView)
                {
                    //check parent folders, if is not published any other view, unpublish folder
                    ManagementPackElementCollection<ManagementPackFolder> folders = (element as ManagementPackView).GetFolders();
                    foreach (ManagementPackFolder folder in folders)
                    {
                        // A folder is unpublished when IsPublishedToPortal reports no published
                        // view among its items.
                        IEnumerable<ManagementPackView> views = folder.GetItems<ManagementPackView>().Where(v => v.IsPublishedToPortal());
                        if (views.Count() == 0)
                        {
                            //if this folder has no published views, unpublish it too
                            UnpublishElement(folder, mpsToCommit);
                        }
                    }
                }
            }

            // Favorites are cleared for every view passed here, whether or not it had a publish
            // category.
            if (element is ManagementPackView)
            {
                try
                {
                    // Selects the favorite-view objects whose ViewId equals this element's Id.
                    var criteria = new EnterpriseManagementObjectCriteria($@"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Reference Id='obsaLin.ITSMPortal.Analyst.Library' Version='0.0.0.2' PublicKeyToken='ba0c09c599f9f764' Alias='ITSMPortalAnalyst' />
  <Expression>
    <SimpleExpression>
        <ValueExpressionLeft>
        <Property>$Context/Property[Type='ITSMPortalAnalyst!obsaLin.ITSMPortal.Analyst.FavoriteView']/ViewId$</Property>
        </ValueExpressionLeft>
        <Operator>Equal</Operator>
        <ValueExpressionRight>
        <Value>{element.Id}</Value>
        </ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>", sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_ITSMPortal_Analyst_FavoriteView], sdkService.MG);
                    var favoriteViews = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default);
                    if (favoriteViews.Count > 0)
                    {
                        // All matching favorites are removed in one incremental discovery batch
                        // and a single Commit.
                        var incrementalData = new IncrementalDiscoveryData();
                        foreach (var favorite in favoriteViews)
                        {
                            incrementalData.Remove(favorite);
                        }
                        incrementalData.Commit(sdkService.MG);
                    }
                }
                catch (Exception ex)
                {
                    // This deletion is committed here, before the caller saves mpsToCommit, which
                    // is why the message says the view was unpublished.
                    throw new Exception($"View '{element.DisplayName}' was unpublished, but was not removed from favorites for some user", ex);
                }
            }
        }

        /// <summary>
        /// Creates a PendingCreate category named element.Name plus ".PublishedCategory", targeting
        /// element with the published-view value, and returns the pack that holds it so the caller
        /// can commit that pack. A sealed pack cannot take new elements, so for a view from a
        /// sealed pack the category goes into configMp instead.
        /// </summary>
        internal ManagementPack CreatePublishCategory(ManagementPackElement element)
        {
            var customMp = element.GetManagementPack();
            var mp = customMp.Sealed ? configMp : customMp;
            var category = new ManagementPackCategory(mp, element.Name + ".PublishedCategory")
            {
                Target = element,
                Value = publishViewEnum,
                Status = ManagementPackElementStatus.PendingCreate
            };
            return mp;
        }
    }
}
