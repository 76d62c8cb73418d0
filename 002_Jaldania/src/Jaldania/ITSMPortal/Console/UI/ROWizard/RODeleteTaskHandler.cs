/*
 * Console command that deletes the selected data items after an updatability check and the user's
 * confirmation. For each item it loads the instance under the offering projection and adds any
 * extension object. It then sends the whole list through the projection write adapter twice, first
 * with DeleteObject and then with OverwriteObject, and requests a view refresh. Any exception
 * raised along the way is shown in an error dialog instead of reaching the caller. ConfirmDelete
 * is virtual and can be overridden.
 */
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public class RODeleteTaskHandler : ConsoleCommand
    {
        public override void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters)
        {
            try
            {
                // Only nodes that are data items count; if none are selected, the command does
                // nothing.
                var dataItems = nodes.OfType<IDataItem>().ToList();
                if (dataItems.Any())
                {
                    // The check runs before the prompt, so any exception it raises skips the
                    // prompt and is reported by the catch below.
                    Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.Utilities.VerifyUpdatable(dataItems.ToList());

                    if (this.ConfirmDelete())
                    {
                        // Each item's $Id$ is used to load its instance under the offering
                        // projection.
                        var extensions = ConsoleContextHelper.Instance.GetInstances(dataItems.Select(n => (Guid)n["$Id$"]).ToList(), ServiceCatalogConstants.OfferingProjectionId).ToList();

                        var deleteParameter = new Dictionary<string, object>
                            {
                                { "DeleteObject", null }
                            };

                        // Extension objects join the same list so that one adapter call covers
                        // both kinds; items without an extension add nothing.
                        extensions.AddRange(dataItems.Select(n => ROExtensionsHelper.GetExtensionObject(n)).Where(ex => ex != null));
                        new DataAccessQuery().QueryAdapter(deleteParameter, extensions, typeof(Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters.EnterpriseManagementObjectProjectionWriteAdapter), EnterpriseManagementObjectProjectionWriteAdapter.AdapterName);

                        var overwriteParameter = new Dictionary<string, object>
                            {
                                { "OverwriteObject", null }
                            };

                        // The same list goes through the write adapter a second time, this time
                        // with OverwriteObject, after the delete pass.
                        new DataAccessQuery().QueryAdapter(overwriteParameter, extensions, typeof(Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters.EnterpriseManagementObjectProjectionWriteAdapter), EnterpriseManagementObjectProjectionWriteAdapter.AdapterName);

                        this.RequestViewRefresh();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowErrorDialog(ex, this);
            }
        }

        protected virtual bool ConfirmDelete()
        {
            // No is the default result, so only an explicit Yes lets the delete go ahead.
            return MessageBoxResult.Yes == MessageBox.Show(ApplicationCommonResources.DeleteConfirmationMessage, ApplicationCommonResources.CIDeleteMessageBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.None);
        }
    }
}
