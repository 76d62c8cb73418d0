using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.EnterpriseManagement.ConsoleFramework;

using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;

using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.DataModel;

using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.Customizations;

using Microsoft.EnterpriseManagement.Common;

using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EnterpriseManagement.Configuration;
using System.Windows;

using Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Console task that copies a request offering and then carries the original's extension record
    /// (configuration, questions, mappings) over to a new extension record for the copy.
    /// </summary>
    public class ROCopyTaskHandler : ConsoleCommand
    {
        public override void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters)
        {
            try
            {
                if (nodes != null)
                {
                    // Getting Selected Node(s)
                    IDataItem item = nodes.FirstOrDefault(n => n != null);
                    // Getting the Projection Type Inherited from Request 
                    var projectionTypeId = parameters.FirstOrDefault(p => !String.IsNullOrEmpty(p));
                    // Without a non-empty parameter the selected node is used as it stands; with
                    // one, the item is reloaded as that projection, so the parameter must parse as
                    // a Guid or the error dialog is shown.
                    if (projectionTypeId != null)
                    {
                        item = ConsoleContextHelper.Instance.GetProjectionInstance((Guid)item["$Id$"], new Guid(projectionTypeId));
                    }

                    /// Launching the request offering copy wizard
                    if (item != null)
                    {
                        // The wizard works on the source offering; the copy it produces is read
                        // back from wizardData.Clone after the dialog closes.
                        RequestOfferingCustomizationWizardData wizardData = new RequestOfferingCustomizationWizardData(item); // Constricting wizard data from the request offer
                        WizardStory story = new WizardStory(); // WizardStory to hold primary data for the wizard
                        // CreateNew mode makes the page produce a new offering rather than edit
                        // the selected one.
                        wizardData.WizardMode = WizardMode.CreateNew;                                            // Set the wizard mode to "Create New"
                        story.WizardData = wizardData;                                                           // Setting the wizard story
                        story.AddLast(new WizardStep(WizardResources.WizardStep_GeneralInformation,typeof(RequestOfferingCloneSettingsPage), story.WizardData)); // Adding the wizard step to the wizard story (General Settings Page)
                        Window window = new TabbedPropertySheetDialog(story); // Creating the wizard window hosting the wizard pages (TabbedPropertySheetDialog)
                        window.Title = WizardResources.WizardTitle_CopyRequestOffering; // Set the title for the wizard window
                        window.SizeToContent = SizeToContent.Height; // Set the window autosize option

                        // The dialog result is nullable; only an explicit true counts as Save, and
                        // cancel or close leaves everything unchanged.
                        bool? dialogResult = window.ShowDialog(); // Show the primary wizard window
                        
                        // Updating the data if the window close was initiated my clicking Save button
                        if (dialogResult.HasValue && dialogResult.Value && wizardData.Item != null && wizardData.Clone != null)
                        {
                            // Getting the orginal record's extension object
                            IDataItem origItemExtension = ROExtensionsHelper.GetExtensionObject(wizardData.Item);

                            // An offering with no extension record gets none on its copy either,
                            // and in that case the view is not refreshed.
                            if (origItemExtension != null)
                            {
                                // The new extension is keyed by the clone's ID, so it must be
                                // built from Clone and not from Item, or it would share the
                                // original's display name.
                                IDataItem cloneItemExtention = ROExtensionsHelper.CreateExtensionObject((wizardData.Clone));

                                // Copying the XML content from the orginal extension to the new extension
                                cloneItemExtention["Configuration"] = origItemExtension["Configuration"];
                                cloneItemExtention["Questions"] = origItemExtension["Questions"];
                                // All three XML fields are copied as they are, so the copy starts
                                // with the same questions and mappings as the original.
                                cloneItemExtention["MultiMappings"] = origItemExtension["MultiMappings"];

                                // Save the entity to the SCSM
                                ConsoleContextHelper.Instance.UpdateEnterpriseManagementObjectProjectionInstances(new[] { cloneItemExtention });

                                // Refreshing the current view
                                this.RequestViewRefresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad Guid or a failed save, is shown to the user instead
                // of escaping the console task.
                ErrorHandler.ShowErrorDialog(ex, this);
            }
        }
    }
}
