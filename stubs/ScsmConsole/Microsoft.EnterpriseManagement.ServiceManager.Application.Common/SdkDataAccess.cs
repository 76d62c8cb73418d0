// Stands in for the SCSM console data layer (Microsoft.EnterpriseManagement.UI.SdkDataAccess): console commands, the
// error dialog, and the adapters through which the console queries and writes SDK objects as data items. The
// console's data cache does not run here: queries find nothing and writes are not kept. Extension identifiers are
// made in the SCSM stand-in's management group.
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess
{
    /// <summary>A console task: the console runs it on the selected nodes with the task's parameters.</summary>
    public abstract class ConsoleCommand
    {
        public abstract void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters);

        /// <summary>Asks the console to reload the view the task ran from; no view is open here.</summary>
        protected void RequestViewRefresh()
        {
        }
    }

    public static class ErrorHandler
    {
        public static void ShowErrorDialog(Exception exception, ConsoleCommand command)
        {
            MessageBox.Show(exception.Message, command.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public class SdkNavigationModelNodeBase : ObjectNavigationModelNodeBase
    {
    }
}

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common
{
    public class DataAccessQuery
    {
        /// <summary>
        /// Runs the adapter <paramref name="adapterName"/> with the given parameters (a criteria to read, or
        /// DeleteObject / OverwriteObject to write <paramref name="inputs"/>) and gives the items read.
        /// </summary>
        public IList<IDataItem> QueryAdapter(Dictionary<string, object> parameters, IList<IDataItem> inputs, Type adapterType, string adapterName)
        {
            return new List<IDataItem>();
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters
{
    public class EnterpriseManagementObjectAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectAdapter";
    }

    public class EnterpriseManagementObjectProjectionAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectProjectionAdapter";
    }

    public class EnterpriseManagementObjectWriteAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectWriteAdapter";
    }

    public class EnterpriseManagementObjectProjectionWriteAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectProjectionWriteAdapter";
    }

    public class ManagementPackClassAdapter
    {
        public const string AdapterName = "ManagementPackClassAdapter";
    }

    public class ManagementPackEnumerationAdapter
    {
        public const string AdapterName = "ManagementPackEnumerationAdapter";
    }

    public enum ImageCategory
    {
        ViewItemSmall
    }

    /// <summary>An image of a class as the console lists it.</summary>
    public class ImageData
    {
        public ImageCategory Category { get; set; }

        public byte[] Bytes { get; set; }
    }

    public static class ManagementPackClassDataType
    {
        /// <summary>Whether the class item, or one of its bases, is the class <paramref name="classId"/>.</summary>
        public static bool InFamilyOf(IDataItem classItem, Guid classId)
        {
            for (IDataItem current = classItem; current != null; current = current["Base"] as IDataItem)
            {
                if (current["Id"] is Guid && (Guid)current["Id"] == classId)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class ManagementPackDataType
    {
        /// <summary>The identifier of the extension object <paramref name="name"/> of type <paramref name="typeName"/> in the management pack item.</summary>
        public static ExtensionIdentifier GetExtensionIdentifier(IDataItem managementPack, string name, string typeName)
        {
            IManagementGroupSession session = FrameworkServices.GetService<IManagementGroupSession>();
            ManagementPack pack = session.ManagementGroup.ManagementPacks.GetManagementPack((Guid)managementPack["Id"]);
            return ExtensionIdentifier.CreateObjectIdentifier(pack, name, ExtensionIdentifier.CreateTypeIdentifier(typeName));
        }
    }
}
