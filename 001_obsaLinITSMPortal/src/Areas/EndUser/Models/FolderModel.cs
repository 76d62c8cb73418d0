/*
 * Pairs a management pack folder with a list of folders held as its subfolders.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class FolderModel
    {
        public ManagementPackFolder Folder { get; set; }
        public List<ManagementPackFolder> SubFolders { get; set; }
    }
}
