/*
 * Exposes the root navigation folders and returns the context object for a folder id.
 */
using obsaLin.ITSMPortal.Shared.EMO;
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public interface INavigation
    {
        IList<EMObject> RootFolders { get; }
        EMObject GetFolderContext(Guid folderId);
    }
}
