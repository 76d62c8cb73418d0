using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using Jaldania.ITSMPortal.Console.UI.Controls;

namespace Jaldania.ITSMPortal.Console.UI.Tasks
{
    /// <summary>
    /// Console task that opens the assign-icon wizard on the first selected configuration item; the wizard
    /// data saves the item with its new icon when the wizard finishes.
    /// </summary>
    public class AssignIconTaskHandler : ConsoleCommand
    {
        public override void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters)
        {
            try
            {
                // The item is reloaded with its Icon component, which the wizard shows and replaces.
                IDataItem item = ConsoleContextHelper.Instance.GetProjectionInstance((Guid)nodes[0]["$Id$"], Constants.TP_Jaldania_ITSMPortalSupporting_ConfigItem_IconTypeProjection);

                WizardStory story = new WizardStory();
                story.WizardData = new AssignIconTaskData(item, false);
                story.WizardWindowTitle = (string)item["DisplayName"];
                story.AddLast(new WizardStep(Constants.LocalizationStrings["Images"], typeof(AssignIconControl), story.WizardData));

                Window window = new WizardWindow(story) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                window.ShowDialog();

                if (story.WizardData.WizardResult == WizardResult.Success)
                {
                    this.RequestViewRefresh();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowErrorDialog(ex, this);
            }
        }
    }
}
