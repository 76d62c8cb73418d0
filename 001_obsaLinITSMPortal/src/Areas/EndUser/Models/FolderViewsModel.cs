/*
 * Bundles a management pack folder with the parsed views it contains; FromId fills both through
 * the SDK service, looking up the folder and its views by the same folder id.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class FolderViewsModel
    {
        public ManagementPackFolder Folder { get; set; }
        public IList<SCSMViewParser> Views { get; set; }

        public static FolderViewsModel FromId(ISdkService sdkService, Guid FolderId)
        {
            FolderViewsModel folder = new FolderViewsModel();
            folder.Folder = sdkService.MG.Presentation.GetFolder(FolderId);
            folder.Views = sdkService.GetViews(FolderId);
            return folder;
        }
    }
}
