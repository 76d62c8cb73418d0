/*
 * Backs a WPF form that edits an announcement data item. When the data context becomes an
 * IDataItem, the form keeps it in a field and, if the item is new, puts the settings prefix before
 * its Id. Before submit, the Body text is copied into a stream stored as HtmlBody.
 */
using System;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Microsoft.EnterpriseManagement.UI.DataModel;
using System.Windows;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using System.IO;
using Microsoft.EnterpriseManagement.GenericForm;

namespace Jaldania.ITSMPortal.Console.UI
{
    /// <summary>
    /// Interaction logic for announcementForm.xaml
    /// </summary>
    public partial class AnnouncementForm : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by the data-context handler, and stays null until an IDataItem arrives.
        /// </summary>
        IDataItem cuurentAnnouncement = null;

        public bool IsTemplateMode
        {
            get { return FormUtilities.Instance.IsFormInTemplateMode(this); }
        }

        public AnnouncementForm()
        {
            InitializeComponent();
            this.AddHandler(FormEvents.PreviewSubmitEvent, new EventHandler<PreviewFormCommandEventArgs>(Form_OnSubmitted));
        }

        void Form_OnSubmitted(object sender, PreviewFormCommandEventArgs arg)
        {
            MemoryStream memstr = new MemoryStream();
            StreamWriter memWriter = new StreamWriter(memstr);

            // Body is cast to string, so a null Body writes nothing and leaves an empty stream.
            memWriter.Write((string)cuurentAnnouncement["Body"]);
            memWriter.Flush();
            cuurentAnnouncement["HtmlBody"] = memstr;
        }

        private void announcementForm_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is IDataItem)
            {
                cuurentAnnouncement = this.DataContext as IDataItem;
                // The prefix is added only to new items, so editing an existing item does not
                // prefix its Id again.
                if ((bool)cuurentAnnouncement["$IsNew$"])
                {
                    IDataItem settings = ConsoleContextHelper.Instance.GetInstance(Constants.Class_Jaldania_Announcement_Settings);
                    // With prefix "AN", Id "5" becomes "AN5", and an empty prefix leaves the Id
                    // unchanged.
                    if (!string.IsNullOrEmpty((string)settings["PrefixID"]))
                    {
                        cuurentAnnouncement["Id"] = (string)settings["PrefixID"] + (string)cuurentAnnouncement["Id"];
                    }
                }
            }
        }
    }
}
