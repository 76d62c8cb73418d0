using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
	public partial class StringConfigControl : System.Windows.Controls.UserControl, IPortalControlConfigurationForm
	{
		// Using a DependencyProperty as the backing store for IsDefaultValueSet.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsDefaultValueSetProperty = DependencyProperty.Register("IsDefaultValueSet", typeof(bool), typeof(StringConfigControl), new PropertyMetadata(false));

		// Using a DependencyProperty as the backing store for IsHideString.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsHideStringProperty = DependencyProperty.Register("IsHideString", typeof(bool), typeof(StringConfigControl), new PropertyMetadata(false));

		// Using a DependencyProperty as the backing store for DefaultValue.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(string), typeof(StringConfigControl), new PropertyMetadata());

		// Using a DependencyProperty as the backing store for IsNoUserInput.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsNoUserInputProperty = DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(StringConfigControl), new PropertyMetadata(false));

		#region External interface


		public bool IsDefaultValueSet
		{
			get { return (bool)GetValue(IsDefaultValueSetProperty); }
			set { SetValue(IsDefaultValueSetProperty, value); }
		}

		public bool IsHideString
		{
			get { return (bool)GetValue(IsHideStringProperty); }
			set { SetValue(IsHideStringProperty, value); }
		}

		public string DefaultValue
		{
			get { return (string)GetValue(DefaultValueProperty); }
			set { SetValue(DefaultValueProperty, value); }
		}

		public bool IsNoUserInput
		{
			get { return (bool)GetValue(IsNoUserInputProperty); }
			set { SetValue(IsNoUserInputProperty, value); }
		}

		#endregion

		/// <summary>
		/// The extended question instance to which this control belongs.
		/// </summary>
		ExtendedQuestion curExtendedQuestion;

		public StringConfigControl()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Make cancel form.
		/// </summary>
		/// <returns></returns>
		public bool Cancel()
		{
			return true;
		}

		/// <summary>
		/// Makes the form initialization.
		/// </summary>
		/// <param name="context">The context.</param>
		public void InitializeContext(PortalControlConfigurationFormWindowContext context)
		{
			// The question is matched to the current wizard question by SequenceId. Later steps
			// read its Configuration, so a match has to exist.
			curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions.Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

			string defaultValue = curExtendedQuestion.Configuration.GetValue<string>("DefaultValue", null);
			// An empty stored string counts as "not set", the same as a missing key.
			this.IsDefaultValueSet = !string.IsNullOrEmpty(defaultValue);
			if (this.IsDefaultValueSet)
			{
				this.DefaultValue = defaultValue;
			}

			// IsHideString
			this.IsHideString = curExtendedQuestion.Configuration.GetValue<bool>("IsHideString", false);

			// NoUserInput
			this.IsNoUserInput = curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput", false);

			// Initialize individual animation panel controls.
			commonSettingsControl.InitializeContext(context);
			externalValidationControl.InitializeContext(context);
			defaultValueScriptControl.InitializeContext(context);
		}

		/// <summary>
		/// Saves the form content into the data structure.
		/// </summary>
		/// <returns><c>true</c> if the save has succeeded.</returns>
		public bool Save()
		{
			if (this.IsDefaultValueSet)
			{
				// Whatever DefaultValue holds is stored, even null or empty. An empty value
				// reloads as "not set".
				curExtendedQuestion.Configuration.SetValue("DefaultValue", this.DefaultValue);
			}
			else
			{
				// Storing null clears the default, so it reloads with the checkbox off.
				curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
			}

			curExtendedQuestion.Configuration.SetValue("IsHideString", this.IsHideString);

			curExtendedQuestion.Configuration.SetValue("IsNoUserInput", this.IsNoUserInput);

			// This short-circuits: if one panel's Save returns false, the panels after it are not
			// saved.
			return commonSettingsControl.Save()
				&& externalValidationControl.Save()
				&& defaultValueScriptControl.Save();
		}
	}
}
