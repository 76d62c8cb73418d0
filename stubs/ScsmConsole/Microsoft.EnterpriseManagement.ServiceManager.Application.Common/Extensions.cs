// Stands in for the SCSM console's extension helpers (Microsoft.EnterpriseManagement.UI.Extensions.Shared): dialogs,
// images, console settings, and the context helper through which forms and wizards get and save SDK instances,
// classes, enumerations and templates as data items. That context is the console's data cache, which does not run
// here: lookups find nothing, new items are empty bindable items, and updates are not kept.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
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

        public IDataItem CreateNewInstanceBindableItem(Guid classId)
        {
            return new BindableDataItem();
        }

        public IDataItem CreateNewProjectionInstanceBindableItem(Guid typeProjectionId)
        {
            return new BindableDataItem();
        }

        public IDataItem GetInstance(Guid instanceId)
        {
            return null;
        }

        public IList<IDataItem> GetInstances(IList<Guid> instanceIds)
        {
            return new List<IDataItem>();
        }

        public IList<IDataItem> GetInstances(IList<Guid> instanceIds, Guid typeProjectionId)
        {
            return new List<IDataItem>();
        }

        public IDataItem GetProjectionInstance(Guid instanceId, Guid typeProjectionId)
        {
            return null;
        }

        /// <summary>Adds to <paramref name="item"/> the components of the type projection it lacks.</summary>
        public void FetchAndMergeSubProjection(IDataItem item, Guid typeProjectionId)
        {
        }

        public void UpdateInstance(IDataItem item)
        {
        }

        public void UpdateEnterpriseManagementObjectProjectionInstances(IList<IDataItem> items)
        {
        }

        public IDataItem GetClassType(Guid classId)
        {
            return null;
        }

        public IDataItem GetProjectionType(Guid typeProjectionId)
        {
            return null;
        }

        public IDataItem GetEnumeration(Guid enumerationId)
        {
            return null;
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
