// Stands in for the SCSM console's extension helpers (Microsoft.EnterpriseManagement.UI.Extensions.Shared): dialogs,
// images, console settings, and the context helper through which forms and wizards get and save SDK instances,
// classes, enumerations and templates as data items. The context reads and writes instances, projections, classes
// and enumerations in the console's management group (SdkItems); the lookups of projection types, management packs,
// templates, the current user and the activity prefix are the console's cache, which does not run here: they find
// nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.Windows.Controls;

namespace Microsoft.EnterpriseManagement.UI.Extensions.Shared
{
    public static class CommonHelper
    {
        public static BitmapFrame GetBitmapFrame(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        public static BitmapSource GetBitmapSource(Bitmap bitmap)
        {
            return GetBitmapFrame(bitmap);
        }

        /// <summary>The console setting of that name; 0 when it is not set, as no console settings exist here.</summary>
        public static int RetrieveConfigurationSettings(string settingName)
        {
            return 0;
        }

        public static void ShowErrorDialog(Exception exception, string message, ConsoleJobExceptionSeverity severity)
        {
            MessageBox.Show(message, severity.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowInformationDialog(string message)
        {
            MessageBox.Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static MessageBoxResult ShowQuestionDialog(string message)
        {
            return MessageBox.Show(message, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }
    }

    public class ConsoleContextHelper
    {
        public static ConsoleContextHelper Instance { get; } = new ConsoleContextHelper();

        /// <summary>The data item of the connected user.</summary>
        public IDataItem CurrentUser
        {
            get { return null; }
        }

        /// <summary>A new item of the class, stored on its first update.</summary>
        public IDataItem CreateNewInstanceBindableItem(Guid classId)
        {
            return SdkItems.Item(new CreatableEnterpriseManagementObject(SdkItems.Group, SdkItems.Group.EntityTypes.GetClass(classId)));
        }

        /// <summary>A new item of the projection's type with its (empty) components, stored on its first update.</summary>
        public IDataItem CreateNewProjectionInstanceBindableItem(Guid typeProjectionId)
        {
            ManagementPackTypeProjection typeProjection = SdkItems.Group.EntityTypes.GetTypeProjection(typeProjectionId);
            return SdkItems.Item(new EnterpriseManagementObjectProjection(SdkItems.Group, typeProjection.TargetType), typeProjection);
        }

        public IDataItem GetInstance(Guid instanceId)
        {
            return SdkItems.Item(SdkItems.Group.EntityObjects.GetObject<EnterpriseManagementObject>(instanceId, ObjectQueryOptions.Default));
        }

        /// <summary>The items of the instances that exist.</summary>
        public IList<IDataItem> GetInstances(IList<Guid> instanceIds)
        {
            return SdkItems.Group.EntityObjects.GetObjectReader<EnterpriseManagementObject>(instanceIds, ObjectQueryOptions.Default).Select(SdkItems.Item).ToList();
        }

        public IList<IDataItem> GetInstances(IList<Guid> instanceIds, Guid typeProjectionId)
        {
            return instanceIds.Select(id => GetProjectionInstance(id, typeProjectionId)).ToList();
        }

        public IDataItem GetProjectionInstance(Guid instanceId, Guid typeProjectionId)
        {
            ManagementPackTypeProjection typeProjection = SdkItems.Group.EntityTypes.GetTypeProjection(typeProjectionId);
            return SdkItems.Item(SdkItems.Group.EntityObjects.GetObjectProjectionWithAccessRights<EnterpriseManagementObject>(instanceId, typeProjection), typeProjection);
        }

        /// <summary>Adds to <paramref name="item"/> the components of the type projection it lacks.</summary>
        public void FetchAndMergeSubProjection(IDataItem item, Guid typeProjectionId)
        {
            ManagementPackTypeProjection typeProjection = SdkItems.Group.EntityTypes.GetTypeProjection(typeProjectionId);
            BindableDataItem bindable = (BindableDataItem)item;
            SdkItems.Merge(bindable, typeProjection, (bool)item["$IsNew$"]
                ? new EnterpriseManagementObjectProjection(bindable.Object)
                : SdkItems.Group.EntityObjects.GetObjectProjectionWithAccessRights<EnterpriseManagementObject>(bindable.Object.Id, typeProjection));
        }

        public void UpdateInstance(IDataItem item)
        {
            SdkItems.Write(item);
        }

        public void UpdateEnterpriseManagementObjectProjectionInstances(IList<IDataItem> items)
        {
            foreach (IDataItem item in items)
            {
                SdkItems.Write(item);
            }
        }

        public IDataItem GetClassType(Guid classId)
        {
            return SdkItems.Item(SdkItems.Group.EntityTypes.GetClass(classId));
        }

        public IDataItem GetProjectionType(Guid typeProjectionId)
        {
            return null;
        }

        public IDataItem GetEnumeration(Guid enumerationId)
        {
            return SdkItems.Item(SdkItems.Group.EntityTypes.GetEnumeration(enumerationId));
        }

        public IDataItem GetManagementPack(Guid managementPackId)
        {
            return null;
        }

        public IDataItem GetObjectTemplate(Guid templateId)
        {
            return null;
        }

        /// <summary>The id prefix the activity settings give new activities of the item's class; none here.</summary>
        public string GetActivityPrefix(IDataItem activity)
        {
            return string.Empty;
        }

        /// <summary>Keeps the end date from being picked before the start date, and the start after the end.</summary>
        public void LimitDates(DatePicker endDate, DatePicker startDate)
        {
            endDate.DisplayDateStart = startDate.SelectedDate;
            startDate.DisplayDateEnd = endDate.SelectedDate;
        }
    }
}
