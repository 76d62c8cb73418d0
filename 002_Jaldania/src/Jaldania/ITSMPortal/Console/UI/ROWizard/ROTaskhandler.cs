/*
 * Opens the request offering wizard from a console task, either to create a new offering or to
 * edit the selected one, depending on whether the task parameters contain "Create". Both paths
 * build a WizardStory around one ROWizardData object, add pages with AddLast in display order, and
 * show the window modally. The view is refreshed only when the shared wizard data reports
 * WizardResult.Success. Any exception on either path, including bad parameters or an empty
 * selection, ends in the error dialog rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EnterpriseManagement.ConsoleFramework;

using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;

using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.DataModel;

using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.OfferingWizard;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;

using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;

using System.Windows;

using Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Console task handler whose behaviour is driven entirely by the task parameters and the
    /// selected navigation nodes.
    /// </summary>
    public class ROTaskHandler : ConsoleCommand
    {
        /// <summary>
        /// Inherited Command Execution function the call the Wizard
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="task"></param>
        /// <param name="parameters"></param>
        public override void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters)
        {
            try
            {
                // License check
                DateTime licenseExp;
                // The licence check runs before the parameters or nodes are read, so a failed
                // check leaves the console untouched.
                if (!obsaLin.Licensing.LicensingHelper.CheckAllLicenses(out licenseExp))
                {
                    MessageBox.Show("ITSM Portal Request Offering Extensions are not supported in the Free Edition of ITSM Portal. Use the default Request Offering editor instead", "Free Edition", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Returning here skips both wizard paths and the view refresh.
                    return;
                }

                // Copy the parameters into a list
                List<string> strings = new List<string>(parameters);

                // Create a new Request Offering
                if (strings.Contains("Create"))
                {
                    // The projection type GUID is always read from position 1, wherever "Create"
                    // appears. With parameters {"Create", "<guid>", "Redirect"} it parses the
                    // second entry. A non-GUID value or fewer than two parameters throws, and the
                    // catch block reports the exception.
                    IDataItem roTempItem = ConsoleContextHelper.Instance.CreateNewProjectionInstanceBindableItem(new Guid(strings[1]));
                    // Only types in the request offering class family open the wizard. For any
                    // other class the method ends silently without a dialog.
                    if (ManagementPackClassDataType.InFamilyOf((IDataItem)roTempItem["$Class$"], Constants.Class_System_RequestOffering))
                    {
                        // Create Request Offering Wizard 
                        ROWizardData wizardData = new ROWizardData(roTempItem) { IsRedirectRO = strings.Contains("Redirect") };  // Static data for the wizard
                        // The story and every step share the same wizardData instance, so values
                        // entered on one page are visible to later pages and to the result check
                        // below.
                        WizardStory story = new WizardStory(); // A Primary WizardStory object for the wizard

                        
                        story.WizardData = wizardData;                                                                          // Add the WizardData with the object instance to the WizardStory
                        
                        story.StoryImage = CommonHelper.GetBitmapSource(WizardResources.RequestOffering_32);                                     // Add the Wizard Image
                        story.WizardWindowTitle = WizardResources.WizardTitle_CreateRequestOfferingText;        // Add the Wizard Window Name

                        // Add Overview Page
                        if (CommonHelper.RetrieveConfigurationSettings("HideWelcomeRequestOfferingWizard") == 0)
                            story.AddLast(new WizardStep(WizardResources.WizardStep_Overview, typeof(OverviewPage), story.WizardData));
                        // The create path has two to eleven steps. The overview step is added only
                        // when the configuration setting returns 0, and the general page is always
                        // present.
                        story.AddLast(new WizardStep(WizardResources.WizardStep_GeneralInformation, typeof(CustomGeneralPage), story.WizardData));

                        // A redirect offering skips the five question, layout, mapping and
                        // knowledge steps. With the overview shown, this leaves General, Publish,
                        // Related offerings, Summary and Completion, six steps instead of eleven.
                        if (!wizardData.IsRedirectRO)
                        {
                            story.AddLast(new WizardStep(WizardResources.WizardStep_UserQuestions, typeof(QuestionPage), story.WizardData));
                            story.AddLast(new WizardStep(WizardResources.WizardStep_ConfigureQuestionPages, typeof(CustomConfigureQuestionPage), story.WizardData));
                            story.AddLast(new WizardStep(Constants.LocalizationStrings["LayoutPageTitle"], typeof(LayoutPage), story.WizardData));
                            story.AddLast(new WizardStep(WizardResources.WizardStep_QuestionMappings, typeof(CustomMappingPage), story.WizardData));
                            story.AddLast(new WizardStep(WizardResources.WizardStep_RelatedKnowledge, typeof(KnowledgeArticlePage), story.WizardData));
                        }
                        story.AddLast(new WizardStep(WizardResources.WizardStep_Publish, typeof(CustomPublishPage), story.WizardData));
                        story.AddLast(new WizardStep(Constants.LocalizationStrings["ReleatedSOPageTitle"], typeof(RelatedServiceOfferingsPage), story.WizardData));

                        // Summary and Completion are added only on the create path, so they always
                        // end the creation wizard.
                        story.AddLast(new WizardStep(WizardResources.WizardStep_Summary, typeof(Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering.SummaryPage), story.WizardData));
                        story.AddLast(new WizardStep(WizardResources.WizardStep_Completion, typeof(Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.OfferingWizard.CompletionPage), story.WizardData));

                        // Start as modal dialog
                        Window window = new WizardWindow(story)
                        {
                            Width = 1000, // Default Window Size = 1000px
                            Height = 650, // Default Window Size = 650px
                            WindowStartupLocation = WindowStartupLocation.CenterScreen, // At Center of Screen
                            WindowState = WindowState.Normal, // Start as Normal Window
                            WindowStyle = WindowStyle.SingleBorderWindow // Window Style: Single Window with buttons for minimize and maxmize
                        };
                        // ShowDialog blocks until the wizard closes, so WizardResult is final when
                        // it is read next.
                        window.ShowDialog();

                        // Cancelling or failing the wizard leaves the view as it was.
                        if (story.WizardData.WizardResult == WizardResult.Success)
                        {
                            this.RequestViewRefresh();
                        }
                    }
                }
                else
                {
                    // Edit Mode
                    IDataItem ro = nodes[0]; // Getting Selected Node

                    // The selected node may hold only a partial item. Reloading it by its $Id$
                    // with the request offering projection type gives the wizard the full
                    // projection. Without a selected node, nodes[0] throws, and the catch block
                    // reports the exception.
                    ro = ConsoleContextHelper.Instance.GetProjectionInstance((Guid)ro["$Id$"], Constants.TP_System_RequestOffering_ProjectionType);

                    // In edit mode IsRedirectRO is not set from the parameters, so whatever value
                    // ROWizardData assigns decides which pages appear.
                    ROWizardData wizardData = new ROWizardData(ro);
                    WizardStory story = new WizardStory(); // A Primary WizardStory object for the wizard
                    story.WizardData = wizardData;                                                                          // Add the WizardData with the object instance to the WizardStory

                    story.StoryImage = CommonHelper.GetBitmapSource(WizardResources.RequestOffering_32);                                     // Add the Wizard Image
                    story.WizardWindowTitle = WizardResources.WizardTitle_EditRequestOfferingText;           // Add the Wizard Window Name

                    // Edit mode has no overview, summary or completion steps. It has eight pages
                    // for a normal offering and three for a redirect offering.
                    story.AddLast(new WizardStep(WizardResources.WizardStep_GeneralInformation, typeof(CustomGeneralPage), story.WizardData));

                    if (!wizardData.IsRedirectRO)
                    {
                        story.AddLast(new WizardStep(WizardResources.WizardStep_UserQuestions, typeof(QuestionPage), story.WizardData));
                        story.AddLast(new WizardStep(WizardResources.WizardStep_ConfigureQuestionPages, typeof(CustomConfigureQuestionPage), story.WizardData));
                        story.AddLast(new WizardStep(Constants.LocalizationStrings["LayoutPageTitle"], typeof(LayoutPage), story.WizardData));
                        story.AddLast(new WizardStep(WizardResources.WizardStep_QuestionMappings, typeof(CustomMappingPage), story.WizardData));
                        story.AddLast(new WizardStep(WizardResources.WizardStep_RelatedKnowledge, typeof(KnowledgeArticlePage), story.WizardData));
                    }
                    story.AddLast(new WizardStep(WizardResources.WizardStep_Publish, typeof(CustomPublishPage), story.WizardData));
                    story.AddLast(new WizardStep(Constants.LocalizationStrings["ReleatedSOPageTitle"], typeof(RelatedServiceOfferingsPage), story.WizardData));

                    // Start as modal dialog
                    Window window = new PropertySheetDialog(story)
                    {
                        Width = 1000, // Default Window Size = 1000px
                        WindowStartupLocation = WindowStartupLocation.CenterScreen // At Center of Screen
                    };
                    window.ShowDialog();

                    // As in create mode, only a successful result triggers a refresh.
                    if (story.WizardData.WizardResult == WizardResult.Success)
                    {
                        this.RequestViewRefresh();
                    }
                }
            }
            catch (Exception ex)
            {
                // All failures from both paths, including parsing, lookup and wizard errors, are
                // reported to the user here instead of reaching the console host.
                ErrorHandler.ShowErrorDialog(ex, this);
            }
        }
    }
}
