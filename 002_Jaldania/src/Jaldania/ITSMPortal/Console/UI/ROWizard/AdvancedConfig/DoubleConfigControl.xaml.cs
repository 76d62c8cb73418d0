/*
 * Edits the settings of a numeric question in a request offering wizard: an optional default
 * value, the no-user-input flag, and the settings held by three child controls. InitializeContext
 * finds the question's ExtendedQuestion and loads its stored configuration into dependency
 * properties. Save writes those properties back and then saves each child control, so
 * InitializeContext must run first.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Jaldania.ITSMPortal.Shared;
using System.Linq;
using System.Windows;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    public partial class DoubleConfigControl : System.Windows.Controls.UserControl, IPortalControlConfigurationForm
    {
        #region DependencyProperty
        /// <summary>
        /// When false, DefaultValue is ignored and Save stores null for the default.
        /// </summary>
        public static readonly DependencyProperty IsDefaultValueSetProperty = DependencyProperty.Register("IsDefaultValueSet", typeof(bool),
            typeof(DoubleConfigControl), new PropertyMetadata(false));
        public bool IsDefaultValueSet
        {
            get { return (bool)GetValue(IsDefaultValueSetProperty); }
            set { SetValue(IsDefaultValueSetProperty, value); }
        }

        /// <summary>
        /// Registered with empty metadata, so it holds 0.0 until InitializeContext loads a stored
        /// value.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(double),
            typeof(DoubleConfigControl), new PropertyMetadata());
        public double DefaultValue
        {
            get { return (double)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        public static readonly DependencyProperty IsNoUserInputProperty = DependencyProperty.Register("IsNoUserInput", typeof(bool),
            typeof(DoubleConfigControl), new PropertyMetadata(false));
        public bool IsNoUserInput
        {
            get { return (bool)GetValue(IsNoUserInputProperty); }
            set { SetValue(IsNoUserInputProperty, value); }
        }

        /// <summary>
        /// The question being edited, set by InitializeContext and written by Save.
        /// </summary>
        private ExtendedQuestion curExtendedQuestion;
        #endregion

        public DoubleConfigControl()
        {
            InitializeComponent();
        }

        #region IPortalControlConfigurationForm Interface
        /// <summary>
        /// Nothing needs undoing, because configuration is only written in Save.
        /// </summary>
        public bool Cancel()
        {
            return true;
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // Selects the wizard question whose SequenceId matches the current question; if
            // several match, FirstOrDefault takes the first.
            curExtendedQuestion = ((context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions).Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

            // Read as nullable so that a missing entry can be told apart from a stored 0. With no
            // entry, IsDefaultValueSet becomes false and DefaultValue keeps its previous value.
            var defaultValue = curExtendedQuestion.Configuration.GetValue<double?>("DefaultValue", null);
            if (defaultValue.HasValue)
            {
                IsDefaultValueSet = true;
                DefaultValue = defaultValue.Value;
            }
            else
                IsDefaultValueSet = false;

            IsNoUserInput = curExtendedQuestion.Configuration.GetValue("IsNoUserInput", false);


            commonSettingsControl.InitializeContext(context);
            externalValidationControl.InitializeContext(context);
            defaultValueScriptControl.InitializeContext(context);
        }

        public bool Save()
        {
            if (IsDefaultValueSet)
            {
                curExtendedQuestion.Configuration.SetValue("DefaultValue", DefaultValue);
            }
            else
            {
                // Storing null clears a previously saved default, even if DefaultValue still holds
                // a number.
                curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
            }

            curExtendedQuestion.Configuration.SetValue("IsNoUserInput", IsNoUserInput);

            // The && chain short-circuits: if commonSettingsControl.Save returns false, the other
            // two are skipped, but this control's own values have already been written.
            return commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save();
        }
        #endregion
    }
}
