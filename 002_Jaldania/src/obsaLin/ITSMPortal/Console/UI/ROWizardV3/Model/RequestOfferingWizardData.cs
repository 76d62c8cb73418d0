/*
 * Holds the request offering wizard's state and keeps it in step with the wrapped
 * RequestOfferingUI. The target template is kept both as a data item for binding and as the
 * offering's template object. Template changes made on the offering side are read back through
 * ReadTemplate. The chosen management pack is written to the offering and saved when the wizard is
 * accepted; discarding only defers to the base class.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.ComponentModel;

namespace obsaLin.ITSMPortal.Console.UI.ROWizardV3.Model
{
    public class RequestOfferingWizardData : WizardData, INotifyPropertyChanged
    {
        /// <summary>
        /// Declared with new, so it hides the base event; listeners here are raised by
        /// OnPropertyChanged below.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if(this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private RequestOfferingUI requestOffering;
        public RequestOfferingUI RequestOffering
        {
            get
            {
                return requestOffering;
            }
            set
            {
                this.requestOffering = value;
            }
        }

        private IDataItem targetTemplate;
        public IDataItem TargetTemplateItem
        {
            get
            {
                return this.targetTemplate;
            }
            set
            {
                // The comparison is by id, so assigning an item for the same template does
                // nothing. Otherwise the template object is looked up by the item's Id and pushed
                // into the offering before listeners are notified.
                if (!IDataItemExt.IsEqualById(this.targetTemplate, value))
                {
                    this.targetTemplate = value;

                    RequestOffering.TargetTemplate = RequestOffering.ManagementGroup.Templates.GetObjectTemplate((Guid)targetTemplate["Id"]);
                    OnPropertyChanged("TargetTemplateItem");
                }
            }
        }

        private IDataItem managementPackItem;
        public IDataItem ManagementPackItem
        {
            get
            {
                return this.managementPackItem;
            }
            set
            {
                this.managementPackItem = value;
                OnPropertyChanged("ManagementPackItem");
            }
        }

        private bool isCanChangeMp;
        public bool IsCanChangeMp
        {
            get
            {
                return isCanChangeMp;
            }
            set
            {
                this.isCanChangeMp = value;
                OnPropertyChanged("IsCanChangeMp");
            }
        }

        public RequestOfferingWizardData(RequestOfferingUI requestOffering)
            : base()
        {
            RequestOffering = requestOffering;
            // The handler is subscribed before the first ReadTemplate, so template changes made
            // later on the offering are mirrored here too.
            RequestOffering.TargetTemplateChanged += RequestOffering_TargetTemplateChanged;
            ReadTemplate();
            // This is assigned after ReadTemplate, so at construction the offering's stored
            // management pack wins over any pack ReadTemplate picked. Only a new offering lets the
            // pack be changed.
            ManagementPackItem = ConsoleContextHelper.Instance.GetManagementPack(RequestOffering.ManagementPackId);
            IsCanChangeMp = RequestOffering.IsNew;
        }

        private void RequestOffering_TargetTemplateChanged(object sender, PropertyChangedExtEventArgs e)
        {
            ReadTemplate();
        }

        private void ReadTemplate()
        {
            TargetTemplateItem = ConsoleContextHelper.Instance.GetObjectTemplate(((ManagementPackItem)RequestOffering.TargetTemplate).Id);

            var mpSource = ((ManagementPackItem)RequestOffering.TargetTemplate).GetManagementPack();
            // Only an unsealed pack holding the template replaces the selected pack; if the pack
            // is sealed, the current selection is kept.
            if (mpSource.Sealed == false)
                ManagementPackItem = ConsoleContextHelper.Instance.GetManagementPack(mpSource.Id);
        }

        public override void AcceptChanges(WizardMode wizardMode)
        {
            // The selected pack's Id is copied to the offering before Save, and the result is
            // marked CloseSucceeded before the base class runs.
            RequestOffering.ManagementPackId = ManagementPackItem.GetValue<Guid>("Id");
            RequestOffering.Save();

            WizardResult = WizardResult.CloseSucceeded;

            base.AcceptChanges(wizardMode);
        }
        
        public override void DiscardChanges(WizardMode wizardMode)
        {
            base.DiscardChanges(wizardMode);
        }
    }
}
