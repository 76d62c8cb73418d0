/*
 * Dialog page for editing the multi-mapping of one property. The root wizard data's questions are
 * offered as tokens, and the user can insert a reference to the selected question at the cursor.
 * LoadState reloads the stored text for data.Property into a cleared box, and SaveState writes the
 * box's tokenized text back through AddMultiMapping.
 */
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public partial class MappingDialogPage
    {
        private MappingWizardData data;

        public MappingDialogPage(WizardData data)
        {
            this.InitializeComponent();

            DataContext = this.data = data as MappingWizardData;

            Dictionary<int, string> questions = new Dictionary<int, string>();

            // Questions are keyed by SequenceId, and null entries and file-attachment controls are
            // left out; Add throws if two questions share a SequenceId.
            foreach (var q in this.data.RootData.ExtendedQuestions)
            {
                if (q != null && (Guid)q.BaseQuestion.ControlObject.ClassItem["Id"] != Constants.Class_System_SupportingItem_PortalControl_FileAttachment)
                {
                    questions.Add(q.BaseQuestion.SequenceId, q.BaseQuestion.ToString());
                }
            }

            this.boxMultiMapping.TokenObjects = questions;
        }

        private void butAddToMapping_Click(object sender, RoutedEventArgs e)
        {
            // The doubled braces yield a literal token, for example {3} for the question with
            // SequenceId 3.
            this.boxMultiMapping.InsertTextToCurrentPosition(string.Format("{{{0}}}", this.data.SelectedQuestion.BaseQuestion.SequenceId));
            this.boxMultiMapping.Focus();
        }

        public override void SaveState(SavePageEventArgs e)
        {
            this.data.RootData.AddMultiMapping(this.data.Property, this.boxMultiMapping.TokinizedText, false);
            base.SaveState(e);
        }

        public override void LoadState(LoadPageEventArgs e)
        {
            base.LoadState(e);
            // Clearing first keeps a reload from appending a second copy of the mapping.
            this.boxMultiMapping.ClearDocument();
            this.boxMultiMapping.InsertTextToCurrentPosition(this.data.RootData.GetMultiMapping(this.data.Property));
        }
    }
}
