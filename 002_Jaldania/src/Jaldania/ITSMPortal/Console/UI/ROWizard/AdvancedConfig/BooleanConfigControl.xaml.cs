/*
 * A WPF user control that edits a boolean question's settings: an optional default value, a
 * no-user-input flag and a render-as-checkbox flag. A bool dependency property cannot hold "no
 * value", so the optional default is split into IsDefaultValueSet and DefaultValue.
 * InitializeContext loads these from the matching question's Configuration and starts three nested
 * controls. Save writes them back, storing null when no default is set, and then saves the nested
 * controls.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
	/// <summary>
	/// Interaction logic for BooleanConfigControl.xaml
	/// </summary>
	public partial class BooleanConfigControl : UserControl, IPortalControlConfigurationForm
	{
		public bool IsDefaultValueSet
		{
			get { return (bool)GetValue(IsDefaultValueSetProperty); }
			set { SetValue(IsDefaultValueSetProperty, value); }
		}

		public bool IsRenderAsCheckbox
		{
			get { return (bool)GetValue(IsRenderAsCheckboxProperty); }
			set { SetValue(IsRenderAsCheckboxProperty, value); }
		}

		public bool DefaultValue
		{
			get { return (bool)GetValue(DefaultValueProperty); }
			set { SetValue(DefaultValueProperty, value); }
		}

		public bool IsNoUserInput
		{
			get { return (bool)GetValue(IsNoUserInputProperty); }
			set { SetValue(IsNoUserInputProperty, value); }
		}

		/// <summary>
		/// Each read builds a new two-entry list that pairs the localized TrueValue label with true
		/// and the FalseValue label with false.
		/// </summary>
		public List<KeyValuePair<string, bool>> PossibleValues
		{
			get
			{
				return new List<KeyValuePair<string, bool>>(new[]
				{
					new KeyValuePair<string, bool>(Constants.LocalizationStrings["TrueValue"], true),
					new KeyValuePair<string, bool>(Constants.LocalizationStrings["FalseValue"], false)
				});
			}
		}

		public BooleanConfigControl()
		{
			InitializeComponent();
		}

		public bool Cancel()
		{
			// Don't need to do anything here.

			return true;
		}

		private ExtendedQuestion curExtendedQuestion;
		public void InitializeContext(PortalControlConfigurationFormWindowContext context)
		{
			curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions
				.Where<ExtendedQuestion>(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId)
				.FirstOrDefault();

			// Reading as bool? separates "no default" from false. For example, a stored false
			// gives IsDefaultValueSet true and DefaultValue false. A stored null leaves
			// DefaultValue unchanged and only clears IsDefaultValueSet.
			bool? defValue = curExtendedQuestion.Configuration.GetValue<bool?>("DefaultValue");
			IsDefaultValueSet = defValue.HasValue;
			if (defValue.HasValue)
			{
				DefaultValue = defValue.Value;
			}

		    IsNoUserInput = curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput");

		    IsRenderAsCheckbox = curExtendedQuestion.Configuration.GetValue<bool>("IsRenderAsCheckbox");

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
				// Storing null undoes any earlier default, so the next InitializeContext sees
				// HasValue false.
				curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
			}

            curExtendedQuestion.Configuration.SetValue("IsNoUserInput", IsNoUserInput);

            curExtendedQuestion.Configuration.SetValue("IsRenderAsCheckbox", IsRenderAsCheckbox);

            // The && operator stops at the first nested Save that returns false, and the nested
            // controls after it are not saved.
            return commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save();
		}


        public static readonly DependencyProperty IsDefaultValueSetProperty =
            DependencyProperty.Register("IsDefaultValueSet", typeof(bool), typeof(BooleanConfigControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsRenderAsCheckboxProperty =
            DependencyProperty.Register("IsRenderAsCheckbox", typeof(bool), typeof(BooleanConfigControl), new PropertyMetadata(false));

        /// <summary>
        /// No default is given, so WPF uses false, the default for bool, until InitializeContext
        /// assigns a value.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty =
            DependencyProperty.Register("DefaultValue", typeof(bool), typeof(BooleanConfigControl), new PropertyMetadata());

        public static readonly DependencyProperty IsNoUserInputProperty =
            DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(BooleanConfigControl), new PropertyMetadata(false));
    }
}
