using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using System;
using System.Linq;
using System.Windows.Controls;
using Jaldania.ITSMPortal.Console.UI.ROWizard;

namespace obsaLin.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Placed in each question's configuration form beside ExternalValidationConfig and
    /// DefaultValueScriptConfig, with their InitializeContext/Save shape. It works on the extended question
    /// being configured, which becomes its DataContext.
    /// </summary>
    public partial class CommonSettingsControl : UserControl
    {
        ExtendedQuestion curExtendedQuestion;

        public CommonSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before Save. The question is matched to the current one by SequenceId, and the first
        /// match is used.
        /// </summary>
        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            curExtendedQuestion = ((ROWizardData)context.RequestOfferingWizardData).ExtendedQuestions
                                            .Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId)
                                            .FirstOrDefault();

            DataContext = curExtendedQuestion;
        }

        /// <summary>
        /// Its callers name no setting of its own, so there is nothing to write and nothing to refuse.
        /// </summary>
        public Boolean Save()
        {
            return true;
        }
    }
}
