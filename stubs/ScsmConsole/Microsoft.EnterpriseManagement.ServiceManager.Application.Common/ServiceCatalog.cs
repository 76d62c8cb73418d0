// Stands in for the SCSM console's service catalog application (Microsoft.EnterpriseManagement.ServiceManager.
// Applications.ServiceCatalog): its constants, the offering wizard data and pages, the copy wizard, and the wizard's
// texts and images. The request offering wizard data (RequestOffering.cs) reads the offering's questions; a save goes
// to the console data layer. The copy wizard's pages are the console's, which do not run here: no copy is made.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;

namespace Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog
{
    /// <summary>Element ids by the SCSM id rule, named after the element.</summary>
    public static class ServiceCatalogConstants
    {
        /// <summary>System.RequestOffering.ProjectionType (ServiceManager.ServiceCatalog.Library).</summary>
        public static readonly Guid OfferingProjectionId = new Guid("4abf0112-51c5-f172-cf76-2146656354ea");

        /// <summary>System.Offering.StatusEnum.Published (System.ServiceCatalog.Library).</summary>
        public static readonly Guid OfferingStatusPublishEnumId = new Guid("9ca7e043-7b52-8cec-f5fb-67d56634d18f");

        /// <summary>System.WorkItem.ServiceRequest (ServiceManager.ServiceRequest.Library).</summary>
        public static readonly Guid ServiceRequestTypeId = new Guid("a5d41de2-0ae0-394d-acf8-46caee562706");
    }
}

namespace Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks
{
    /// <summary>The data of the offering wizard: the offering item and the management pack it is saved in.</summary>
    public class OfferingWizardData : WizardData, INotifyPropertyChanged
    {
        private IDataItem targetMP;

        public OfferingWizardData(IDataItem offering)
        {
            Offering = offering;
            WizardMode = offering["$IsNew$"] is bool && !(bool)offering["$IsNew$"] ? WizardMode.EditExisting : WizardMode.CreateNew;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Whether the console user may publish offerings.</summary>
        public static bool CanPublish
        {
            get { return true; }
        }

        public IDataItem Offering { get; }

        public WizardMode WizardMode { get; set; }

        /// <summary>The extension type of the offering's ID.</summary>
        public string ExtensionTypeName
        {
            get { return "RequestOffering"; }
        }

        public IDataItem TargetMP
        {
            get
            {
                return targetMP;
            }
            set
            {
                targetMP = value;
                OnPropertyChanged("TargetMP");
            }
        }

        /// <summary>Checks the offering can be published; throws <see cref="ArgumentException"/> with what to confirm.</summary>
        public virtual void Verify()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class Utilities
    {
        /// <summary>The columns the offering picker shows.</summary>
        public static object GetOfferingPickerColumnDefinitions()
        {
            return null;
        }

        /// <summary>Throws when an item may not be changed by the console user; no item is locked here.</summary>
        public static void VerifyUpdatable(IList<IDataItem> items)
        {
        }
    }

    public static class WizardResources
    {
        public static string Button_CreateTemplate => "Create template";
        public static string CannotSelectImage => "The selected file is not an image.";
        public static string CreateButtonText => "Create";
        public static string Error_DependencyTitle => "Dependent questions";
        public static string RequiredFieldManagementPack => "Select a management pack.";
        public static string RequiredFieldTemplate => "Select a template.";
        public static string WizardStep_Completion => "Completion";
        public static string WizardStep_ConfigureQuestionPages => "Configure Prompts";
        public static string WizardStep_GeneralInformation => "General";
        public static string WizardStep_Overview => "Before You Begin";
        public static string WizardStep_Publish => "Publish";
        public static string WizardStep_QuestionMappings => "Map Prompts";
        public static string WizardStep_RelatedKnowledge => "Knowledge Articles";
        public static string WizardStep_Summary => "Summary";
        public static string WizardStep_UserQuestions => "User Prompts";
        public static string WizardTitle_CopyRequestOffering => "Copy Request Offering";
        public static string WizardTitle_CreateRequestOfferingText => "Create Request Offering";
        public static string WizardTitle_EditRequestOfferingText => "Edit Request Offering";
        public static Bitmap Create_16 => new Bitmap(16, 16);
        public static Bitmap RequestOffering_32 => new Bitmap(32, 32);
    }
}

namespace Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.OfferingWizard
{
    public class CompletionPage : WizardRegularPageBase
    {
    }
}

namespace Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.Customizations
{
    /// <summary>The data of the copy wizard: the offering copied and, once saved, its copy.</summary>
    public class RequestOfferingCustomizationWizardData : WizardData
    {
        public RequestOfferingCustomizationWizardData(IDataItem item)
        {
            Item = item;
        }

        public IDataItem Item { get; }

        public IDataItem Clone { get; private set; }

        public WizardMode WizardMode { get; set; }
    }

    public class RequestOfferingCloneSettingsPage : WizardRegularPageBase
    {
    }
}
