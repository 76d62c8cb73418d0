/*
 * Edits the settings of a list question in a request offering wizard. The control keeps only the
 * no-user-input flag itself and passes the other settings to three child controls.
 * InitializeContext finds the question by SequenceId and loads the flag; Save writes it back and
 * then saves the children, so InitializeContext must come first.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Jaldania.ITSMPortal.Shared;
using System.Linq;
using System.Windows;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    public partial class InlineListConfigControl : System.Windows.Controls.UserControl, IPortalControlConfigurationForm
    {
        #region DependencyProperty
        public static readonly DependencyProperty IsNoUserInputProperty = DependencyProperty.Register("IsNoUserInput", typeof(bool),
            typeof(InlineListConfigControl), new PropertyMetadata(false));
        public bool IsNoUserInput
        {
            get { return (bool)GetValue(IsNoUserInputProperty); }
            set { SetValue(IsNoUserInputProperty, value); }
        }

        private ExtendedQuestion curExtendedQuestion;
        #endregion

        public InlineListConfigControl()
        {
            InitializeComponent();
        }

        #region IPortalControlConfigurationForm Interface
        public bool Cancel()
        {
            return true;
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // The first wizard question whose SequenceId equals the current question's becomes the
            // one edited and saved.
            curExtendedQuestion = ((context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions).Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();
            
            // A missing entry reads as false.
            IsNoUserInput = curExtendedQuestion.Configuration.GetValue("IsNoUserInput", false);


            commonSettingsControl.InitializeContext(context);
            externalValidationControl.InitializeContext(context);
            defaultValueScriptControl.InitializeContext(context);
        }

        public bool Save()
        {
            // Written before the child controls save, so it stays in Configuration even if a
            // child's Save returns false.
            curExtendedQuestion.Configuration.SetValue("IsNoUserInput", IsNoUserInput);

            // Short-circuits: a false from one child skips Save on the children after it.
            return commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save();
        }
        #endregion
    }
}
