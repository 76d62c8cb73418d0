/*
 * Holds the wizard state for mapping one PropertyTemplate to a question. It keeps the property,
 * the selected question, and the questions that can be chosen from the root wizard data. Property
 * and SelectedQuestion raise PropertyChanged when their reference changes. The constructor fills
 * the question list once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.ComponentModel;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public class MappingWizardData : WizardData, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        private PropertyTemplate property;
        public PropertyTemplate Property
        {
            get
            {
                return property;
            }
            set
            {
                if (property != value)
                {
                    property = value;
                    NotifyPropertyChanged("Property");
                }
            }
        }

        private ExtendedQuestion selectedQuestion;
        public ExtendedQuestion SelectedQuestion
        {
            get
            {
                return selectedQuestion;
            }
            set
            {
                if (selectedQuestion != value)
                {
                    selectedQuestion = value;
                    NotifyPropertyChanged("SelectedQuestion");
                }
            }
        }

        private List<ExtendedQuestion> questions = new List<ExtendedQuestion>();
        /// <summary>
        /// A plain List that is filled only in the constructor. Later changes to
        /// RootData.ExtendedQuestions are not copied here, and no change notification is raised for
        /// its contents.
        /// </summary>
        public List<ExtendedQuestion> Questions
        {
            get
            {
                return questions;
            }
        }

        public ROWizardData RootData { get; private set; }

        public MappingWizardData(PropertyTemplate property, ROWizardData rootData)
        {
            this.Property = property;
            this.RootData = rootData;
            // Copies the root questions in their existing order. It skips null entries and
            // questions whose control class Id equals the file-attachment class constant, so those
            // can never be chosen in this step.
            foreach (ExtendedQuestion eQuestion in RootData.ExtendedQuestions)
            {
                if (eQuestion != null && (Guid)eQuestion.BaseQuestion.ControlObject.ClassItem["Id"] != Constants.Class_System_SupportingItem_PortalControl_FileAttachment)
                {
                    questions.Add(eQuestion);
                }
            }
        }
    }
}
