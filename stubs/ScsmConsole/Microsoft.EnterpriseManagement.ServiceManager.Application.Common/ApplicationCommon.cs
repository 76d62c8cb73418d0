// Stands in for the SCSM console's application commons (Microsoft.EnterpriseManagement.ServiceManager.Application.Common):
// the delete confirmation texts, the task that opens a new-item form, and the state handed to its callback.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.ServiceManager.Application.Common
{
    public static class ApplicationCommonResources
    {
        public static string CIDeleteMessageBoxTitle
        {
            get { return "Delete"; }
        }

        public static string DeleteConfirmationMessage
        {
            get { return "Do you want to delete the selected items?"; }
        }
    }

    public static class NavigationTasksHelper
    {
        /// <summary>The console task that opens a new-item form for the class item.</summary>
        public static NavigationModelNodeTask CreateNewInstanceLink(IDataItem classItem)
        {
            NavigationModelNodeTask task = new NavigationModelNodeTask();
            task["$Class$"] = classItem;
            return task;
        }
    }

    public class CallbackData
    {
        public CallbackData(IAsyncResult result, NavigationModelNodeBase createdNode, IList<NavigationModelNodeBase> nodes, List<IDataItem> items)
        {
            Result = result;
            CreatedNode = createdNode;
        }

        public IAsyncResult Result { get; }

        public NavigationModelNodeBase CreatedNode { get; }
    }
}
