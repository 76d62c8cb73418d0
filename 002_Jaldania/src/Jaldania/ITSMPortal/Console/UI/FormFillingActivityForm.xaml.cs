/*
 * A WPF user control whose data context is an activity data item. It exposes a sorted list of
 * request offerings for the form to bind to. When the data context changes, it merges in the
 * form's sub-projection if that is missing. Outside template mode it also prefixes a new item's Id
 * and fills in its creator. Date selection and hyperlink clicks are handed to shared helper
 * singletons.
 */
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI
{
    /// <summary>
    /// Interaction logic for FormFillingActivityForm.xaml
    /// </summary>
    public partial class FormFillingActivityForm : UserControl
    {
        public bool IsTemplateMode => FormUtilities.Instance.IsFormInTemplateMode(this);
        public string TemplateDataItemName => FormUtilities.Instance.GetTemplateItemDisplayName(this);
        /// <summary>
        /// Each read runs a new query for request-offering instances filtered by a fixed Status
        /// value, so callers should not read it in a loop.
        /// </summary>
        public IList<IDataItem> RequestOfferingsList
        {
            get
            {
                Dictionary<string, object> criteria = new Dictionary<string, object>();
                criteria.Add("ManagementPackClassId", Constants.Class_System_RequestOffering);
                criteria.Add("InstanceCriteria", "Status = '9ca7e043-7b52-8cec-f5fb-67d56634d18f'");
                IList<IDataItem> requestOfferingList = (new DataAccessQuery()).QueryAdapter(criteria, null, typeof(EnterpriseManagementObjectAdapter), EnterpriseManagementObjectAdapter.AdapterName);
                // A null or empty result is returned unsorted.
                if (requestOfferingList != null && requestOfferingList.Count > 0)
                {
                    Comparison<IDataItem> comparison = delegate (IDataItem x, IDataItem y)
                    {
                        // Items are ordered by DisplayName, or by Name when DisplayName is null;
                        // for example, Name "Zeta" with no DisplayName sorts after DisplayName
                        // "Alpha".
                        return (x["DisplayName"] == null ? x["Name"].ToString() : x["DisplayName"].ToString()).CompareTo(y["DisplayName"] == null ? y["Name"].ToString() : y["DisplayName"].ToString());
                    };
                    List<IDataItem> sortedrequestOfferingList = requestOfferingList.ToList();
                    sortedrequestOfferingList.Sort(comparison);
                    requestOfferingList = sortedrequestOfferingList;
                }
                return requestOfferingList;
            }
        }

        public FormFillingActivityForm()
        {
            InitializeComponent();
        }
        private void ScheduledDateTime_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The end picker is passed first and the start picker second; that argument order is
            // what LimitDates receives.
            ConsoleContextHelper.Instance.LimitDates(this.ScheduledEndDateTime, this.ScheduledStartDateTime);
        }
        private void gatheringInfoActivityForm_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is IDataItem project)
            {
                // The merge runs only when RequestOffering is absent, so a later DataContext
                // change on an already-merged item does not fetch again.
                if (!project.HasProperty("RequestOffering"))
                {
                    ConsoleContextHelper.Instance.FetchAndMergeSubProjection(project, Constants.TP_Jaldania_ITSMPortalSupporting_FormFillingActivity_ProjectionType);
                }

                if (!IsTemplateMode)
                {
                    if ((bool)project["$IsNew$"] && project["Id"] != null)
                    {
                        string activityPrefix = ConsoleContextHelper.Instance.GetActivityPrefix(project);
                        // The prefix check ignores case, so with prefix "X", Id "123" becomes
                        // "X123", while "x123" is left unchanged.
                        if (!(project["Id"] as string).StartsWith(activityPrefix, System.StringComparison.OrdinalIgnoreCase))
                        {
                            project["Id"] = activityPrefix + project["Id"]?.ToString();
                        }
                    }

                    // An existing creator is kept; only a null value gets the current user.
                    if (project["ActivityCreatedBy"] == null)
                    {
                        project["ActivityCreatedBy"] = ConsoleContextHelper.Instance.CurrentUser;
                    }
                }
            }
        }
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // If the DataContext is not an IDataItem, null is passed.
            FormUtilities.Instance.OpenParentWI(this.DataContext as IDataItem);
        }
    }
}
