/*
 * Lets a request offering wizard edit the settings of an integer question. InitializeContext finds
 * the question's extended data by sequence id and copies the stored default value and no-input
 * flag into dependency properties for binding. It then passes the context on to three child
 * settings controls. Save writes those properties back to the question's configuration and then
 * saves each child, so InitializeContext must run before Save.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using log4net;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using Jaldania.ITSMPortal.Shared;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Interaktionslogik für IntegerConfigControl.xaml
    /// </summary>
    public partial class IntegerConfigControl : UserControl, IPortalControlConfigurationForm
    {
        /// <summary>
        /// Decides whether Save stores DefaultValue or clears it, and starts as false.
        /// </summary>
        public static readonly DependencyProperty IsDefaultValueSetProperty =
            DependencyProperty.Register("IsDefaultValueSet", typeof(bool), typeof(IntegerConfigControl), new PropertyMetadata(false));

        /// <summary>
        /// Registered without metadata, so it starts at the int default, 0.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty =
            DependencyProperty.Register("DefaultValue", typeof(int), typeof(IntegerConfigControl));

        public static readonly DependencyProperty IsNoUserInputProperty =
            DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(IntegerConfigControl), new PropertyMetadata(false));

        /// <summary>
        /// Set by InitializeContext and used by Save.
        /// </summary>
        private ExtendedQuestion curExtendedQuestion;

        public bool IsDefaultValueSet
        {
            get { return (bool)GetValue(IsDefaultValueSetProperty); }
            set { SetValue(IsDefaultValueSetProperty, value); }
        }

        public int DefaultValue
        {
            get { return (int)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        public bool IsNoUserInput
        {
            get { return (bool)GetValue(IsNoUserInputProperty); }
            set { SetValue(IsNoUserInputProperty, value); }
        }

        public IntegerConfigControl()
        {
            InitializeComponent();
        }
        
        public bool Cancel()
        {
            // Allows closing at any time without undoing anything.
            return true;
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // Picks the first extended question whose base question has the current question's
            // SequenceId.
            curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions
                .Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

            // Reading the value as a nullable int tells a missing default (null) apart from a
            // stored 0. For example, a stored 5 gives IsDefaultValueSet true and DefaultValue 5.
            int? defaultValue = curExtendedQuestion.Configuration.GetValue<int?>("DefaultValue", null);
            IsDefaultValueSet = defaultValue.HasValue;
            if (defaultValue.HasValue)
            {
                DefaultValue = defaultValue.Value;
            }

            IsNoUserInput = curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput", false);

            commonSettingsControl.InitializeContext(context);
            externalValidationControl.InitializeContext(context);
            defaultValueScriptControl.InitializeContext(context);
        }

        public bool Save()
        {
            // When no default is set, null is written so that a later InitializeContext finds no
            // default, even if DefaultValue still holds a number.
            if (IsDefaultValueSet)
            {
                curExtendedQuestion.Configuration.SetValue("DefaultValue", DefaultValue);
            }
            else
            {
                curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
            }

            curExtendedQuestion.Configuration.SetValue("IsNoUserInput", IsNoUserInput);

            // The && operators stop at the first child that returns false, so the later children
            // are not saved and the result is false.
            return (commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save());
        }
    }
}
