// Stands in for the SCSM console data layer (Microsoft.EnterpriseManagement.UI.SdkDataAccess): console commands, the
// error dialog, and the adapters through which the console queries and writes SDK objects as data items; they read and
// write the console's management group (SdkItems). Extension identifiers are made in the SCSM stand-in's management
// group.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EnterpriseManagement.Common;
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
        /// Runs the adapter <paramref name="adapterName"/> with the given parameters and gives the items read: the
        /// projections of TypeProjectionId that match TypeProjectionCriteria (criteria XML), or the instances of
        /// ManagementPackClassId that match InstanceCriteria (text form). DeleteObject deletes the instances of
        /// <paramref name="inputs"/> at once; OverwriteObject writes the inputs that were not deleted.
        /// </summary>
        public IList<IDataItem> QueryAdapter(Dictionary<string, object> parameters, IList<IDataItem> inputs, Type adapterType, string adapterName)
        {
            EnterpriseManagementGroup group = SdkItems.Group;
            if (parameters.ContainsKey("DeleteObject"))
            {
                foreach (IDataItem input in inputs)
                {
                    SdkItems.Delete(input);
                }
            }
            else if (parameters.ContainsKey("OverwriteObject"))
            {
                foreach (IDataItem input in inputs.Where(i => !((BindableDataItem)i).Deleted))
                {
                    SdkItems.Write(input);
                }
            }
            else if (parameters.ContainsKey("TypeProjectionId"))
            {
                ManagementPackTypeProjection typeProjection = group.EntityTypes.GetTypeProjection((Guid)parameters["TypeProjectionId"]);
                ObjectProjectionCriteria criteria = new ObjectProjectionCriteria((string)parameters["TypeProjectionCriteria"], typeProjection, group);
                return group.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default).Select(p => SdkItems.Item(p, typeProjection)).ToList();
            }
            else if (parameters.ContainsKey("ManagementPackClassId"))
            {
                ManagementPackClass managementPackClass = group.EntityTypes.GetClass((Guid)parameters["ManagementPackClassId"]);
                EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria((string)parameters["InstanceCriteria"], managementPackClass);
                return group.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default).Select(SdkItems.Item).ToList();
            }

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
