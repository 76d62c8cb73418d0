/*
 * Wizard page that checks the offering before the user leaves it, as long as the move is not
 * backward. Bound control values are first pushed into the wizard data. If publishing is allowed
 * and the offering's status is the publish status, it is verified. A failed verification does not
 * block on its own: its message is shown as a yes/no question, and navigation is cancelled only if
 * the user answers No. The constructor keeps the data as ROWizardData, and Validate casts it
 * further to OfferingWizardData to reach Offering and Verify.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.WpfToolbox;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System;
using System.Windows;
using System.Windows.Markup;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Interaction logic for CustomPublishPage.xaml
    /// </summary>
    public partial class CustomPublishPage : WizardRegularPageBase
    {
        private ROWizardData wizardData;

        public CustomPublishPage(WizardData data)
        {
            InitializeComponent();

            this.wizardData = data as ROWizardData;
        }

        /// <summary>
        /// Save the data on the page when the user navigates from the current page.
        /// </summary>
        /// <param name="e">Save arguments.</param>
        public override void SaveState(SavePageEventArgs e)
        {
            // Flushing bindings first means Validate reads the values now shown in the page's
            // controls rather than stale source values.
            BindingHelper.UpdateBindingSourceForVisualTree(this, DependencyPropertyScope.Logical);
            if (!e.CancelNavigation && (e.Direction != NavigationDirection.Backward))
            {
                // In single-create mode every move that is not backward is validated; in other
                // modes only a Forward move is.
                if ((this.wizardData.WizardMode == WizardMode.SingleCreate) || (e.Direction == NavigationDirection.Forward))
                {
                    if (!this.Validate())
                    {
                        e.CancelNavigation = true;
                    }
                }
            }

            base.SaveState(e);
        }

        private bool Validate()
        {
            string toBeConfirmed = null;

            if (OfferingWizardData.CanPublish)
            {
                var statusItem = (this.wizardData as OfferingWizardData).Offering["Status"] as IDataItem;

                // Verification runs only when the Status item exists and its Id equals the publish
                // status enum; a missing Status skips it.
                if ((statusItem != null) && ((Guid)statusItem["Id"] == ServiceCatalogConstants.OfferingStatusPublishEnumId))
                {
                    try
                    {
                        (this.wizardData as OfferingWizardData).Verify();
                    }
                    catch (ArgumentException ex)
                    {
                        // An ArgumentException's message becomes the question text below rather
                        // than a hard stop; other exception types propagate out of SaveState.
                        toBeConfirmed = ex.Message;
                    }
                }
            }

            // Without a message the page is valid; with one, Yes returns true and No returns
            // false, and SaveState then cancels navigation.
            if (toBeConfirmed == null
                || (CommonHelper.ShowQuestionDialog(toBeConfirmed + Environment.NewLine + Environment.NewLine + Constants.LocalizationStrings["PublishPageDoYouWantToContinue"]) == MessageBoxResult.Yes))
            {
                return true;
            }

            return false;
        }
    }
}
