/*
 * Exposes navigation data by delegating to a PresentationTreeBuilder created from the SDK service
 * and the image cache store. RootFolders asks the builder again on every read, and folder context
 * requests pass through with a fixed false argument.
 */
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public class NavigationService : INavigation
    {
        private PresentationTreeBuilder navigationTreeBuilder;

        public IList<EMObject> RootFolders
        {
            get
            {
                return navigationTreeBuilder.GetRootFolders();
            }
        }

        public NavigationService(ISdkService sdkService, ICacheHelper cacheHelper, IImageCacheStore imageCacheStore)
        {
            EnterpriseManagementGroup mg = sdkService.MG;
            this.navigationTreeBuilder = new PresentationTreeBuilder(sdkService, imageCacheStore);
        }

        public EMObject GetFolderContext(Guid folderId)
        {
            return this.navigationTreeBuilder.GetFolderContent(folderId, false);
        }
    }


}
