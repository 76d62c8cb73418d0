/*
 * A WPF user control that edits a date/time question's settings: whether a time picker is shown, a
 * no-user-input flag and a default value. The default value has one of three modes: none, an exact
 * date, or a relative number. The three mode flags are dependency properties that share the change
 * callback DefaultValueType_Changed. Turning one flag on turns the other two off, so they act like
 * a radio group. DefaultValue is typed object because it holds a DateTime in exact mode and a
 * number in relative mode. InitializeContext loads the settings from the matching question and
 * falls back to "not set" when the stored default is missing. Save writes the settings back and
 * then saves the three nested controls.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
	/// <summary>
	/// Interaction logic for DateTimeConfigControl.xaml
	/// </summary>
	public partial class DateTimeConfigControl : UserControl, IPortalControlConfigurationForm
	{
		public bool IsShowTimePicker
		{
			get { return (bool)GetValue(IsShowTimePickerProperty); }
			set { SetValue(IsShowTimePickerProperty, value); }
		}

		public object DefaultValue
		{
			get { return GetValue(DefaultValueProperty); }
			set { SetValue(DefaultValueProperty, value); }
		}

		public int RelativeStartOffsetInDays
		{
			get { return (int)GetValue(RelativeStartOffsetInDaysProperty); }
			set { SetValue(RelativeStartOffsetInDaysProperty, value); }
		}

		public bool IsDefaultValueNotSet
		{
			get { return (bool)GetValue(IsDefaultValueNotSetProperty); }
			set { SetValue(IsDefaultValueNotSetProperty, value); }
		}

		public bool IsDefaultValueExact
		{
			get { return (bool)GetValue(IsDefaultValueExactProperty); }
			set { SetValue(IsDefaultValueExactProperty, value); }
		}

		public bool IsDefaultValueRelative
		{
			get { return (bool)GetValue(IsDefaultValueRelativeProperty); }
			set { SetValue(IsDefaultValueRelativeProperty, value); }
		}

		public bool IsNoUserInput
		{
			get { return (bool)GetValue(IsNoUserInputProperty); }
			set { SetValue(IsNoUserInputProperty, value); }
		}


		public DateTimeConfigControl()
		{
			InitializeComponent();
		}

		public bool Cancel()
		{
			// Don't need to do anything here.

			return true;
		}

		#region Properties Dependency

		/// <summary>
		/// Reacts only when a mode flag becomes true, because setting a flag to false never turns
		/// another one on. For example, when Relative is set true while Exact is true, the callback
		/// sets NotSet and Exact to false. Those setters run the callback again, but their new
		/// value is false, so nothing more happens and the chain ends.
		/// </summary>
		public static void DefaultValueType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DateTimeConfigControl dtControl = d as DateTimeConfigControl;
			if (dtControl == null)
			{
				return;
			}

            if (e.Property == IsDefaultValueExactProperty)
            {
                if (dtControl.IsDefaultValueExact)
                {
                    dtControl.IsDefaultValueRelative = dtControl.IsDefaultValueNotSet = false;
                }
            }

            if (e.Property == IsDefaultValueRelativeProperty)
            {
                if (dtControl.IsDefaultValueRelative)
                {
                    // Switching to relative mode replaces a DateTime left from exact mode, or an
                    // unset null, with the int 0. This keeps DefaultValue numeric.
                    dtControl.IsDefaultValueExact = dtControl.IsDefaultValueNotSet = false;

                    // Make sure value type is also correct.
                    if (!(dtControl.DefaultValue is int))
                    {
                        dtControl.DefaultValue = 0;
                    }
                }
            }

            if (e.Property == IsDefaultValueNotSetProperty)
            {
                if (dtControl.IsDefaultValueNotSet)
                {
                    dtControl.IsDefaultValueExact = dtControl.IsDefaultValueRelative = false;
                }
            }                        
		}

		#endregion

		private ExtendedQuestion curExtendedQuestion;
		public void InitializeContext(PortalControlConfigurationFormWindowContext context)
		{
			curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions
				.Where<ExtendedQuestion>(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId)
				.FirstOrDefault();

			IsShowTimePicker = curExtendedQuestion.Configuration.GetValue<bool>("IsShowTimePicker");
			// Each flag set to true here clears the others through the callback. If both were
			// stored true, the later Relative assignment wins and Exact ends up false.
			IsDefaultValueExact = curExtendedQuestion.Configuration.GetValue<bool>("IsDefaultValueExact");
			IsDefaultValueRelative = curExtendedQuestion.Configuration.GetValue<bool>("IsDefaultValueRelative");
			// NotSet is never stored. It is derived here from the two stored flags, so both stored
			// false gives NotSet true.
			IsDefaultValueNotSet = !IsDefaultValueRelative && !IsDefaultValueExact;

			if (IsDefaultValueExact)
			{
				// Exact mode reads the default as DateTime?. A missing value sets NotSet true, and
				// the callback then clears Exact. The next Save therefore stores both mode flags
				// as false.
				DateTime? defValue = curExtendedQuestion.Configuration.GetValue<DateTime?>("DefaultValue");

				if (defValue.HasValue)
				{
					DefaultValue = defValue.Value;					
				}
				else
				{
					IsDefaultValueNotSet = true;
				}
			}
			else if (IsDefaultValueRelative)
			{
                decimal? defValue = curExtendedQuestion.Configuration.GetValue<decimal?>("DefaultValue");
				if (defValue.HasValue)
				{
					DefaultValue = defValue.Value;					
				}
				else
				{
					IsDefaultValueNotSet = true;
				}
			}

		    IsNoUserInput = curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput");

            commonSettingsControl.InitializeContext(context);
			externalValidationControl.InitializeContext(context);
			defaultValueScriptControl.InitializeContext(context);
		}

		public bool Save()
		{			
			// Only the Exact and Relative flags are written. InitializeContext rebuilds NotSet
			// from them on the next load.
			curExtendedQuestion.Configuration.SetValue("IsShowTimePicker", IsShowTimePicker);
			curExtendedQuestion.Configuration.SetValue("IsDefaultValueExact", IsDefaultValueExact);
			curExtendedQuestion.Configuration.SetValue("IsDefaultValueRelative", IsDefaultValueRelative);

			if (IsDefaultValueNotSet)
			{
				// Null marks "no default". When NotSet is true, the callback has already made both
				// mode flags stored above false, which keeps the stored state consistent.
				curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
			}
			else
			{
				curExtendedQuestion.Configuration.SetValue("DefaultValue", DefaultValue);
			}

            curExtendedQuestion.Configuration.SetValue("IsNoUserInput", IsNoUserInput);

            // The && operator stops at the first nested Save that returns false, and the nested
            // controls after it are not saved.
            return commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save();
		}


        public static readonly DependencyProperty IsShowTimePickerProperty =
            DependencyProperty.Register("IsShowTimePicker", typeof(bool), typeof(DateTimeConfigControl), new PropertyMetadata(false));

        /// <summary>
        /// Typed object with no given default, so it starts as null until a mode or
        /// InitializeContext assigns it.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty =
            DependencyProperty.Register("DefaultValue", typeof(object), typeof(DateTimeConfigControl), new PropertyMetadata());

        public static readonly DependencyProperty RelativeStartOffsetInDaysProperty =
            DependencyProperty.Register("RelativeStartOffsetInDays", typeof(int), typeof(DateTimeConfigControl), new PropertyMetadata(0));

        /// <summary>
        /// Defaults to true, so a new control starts in "not set" mode with Exact and Relative both
        /// false.
        /// </summary>
        public static readonly DependencyProperty IsDefaultValueNotSetProperty =
            DependencyProperty.Register("IsDefaultValueNotSet", typeof(bool), typeof(DateTimeConfigControl), new PropertyMetadata(true, DefaultValueType_Changed));

        public static readonly DependencyProperty IsDefaultValueExactProperty =
            DependencyProperty.Register("IsDefaultValueExact", typeof(bool), typeof(DateTimeConfigControl), new PropertyMetadata(false, DefaultValueType_Changed));

        public static readonly DependencyProperty IsDefaultValueRelativeProperty =
            DependencyProperty.Register("IsDefaultValueRelative", typeof(bool), typeof(DateTimeConfigControl), new PropertyMetadata(false, DefaultValueType_Changed));

        public static readonly DependencyProperty IsNoUserInputProperty =
            DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(DateTimeConfigControl), new PropertyMetadata(false));
    }
}
