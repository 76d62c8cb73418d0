using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using System.Windows;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using obsaLin.Migration.Helpers;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
	public partial class MPListFullConfigControl : System.Windows.Controls.UserControl, IPortalControlConfigurationForm
	{
		// Using a DependencyProperty as the backing store for IsDefaultValueSet.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsDefaultValueSetProperty = DependencyProperty.Register("IsDefaultValueSet", typeof(bool), typeof(MPListFullConfigControl), new PropertyMetadata(false));

		// Using a DependencyProperty as the backing store for DefaultValue.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(IDataItem), typeof(MPListFullConfigControl), new PropertyMetadata());

		#region Interface implementation

		// Using a DependencyProperty as the backing store for ControlObject.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ControlObjectProperty = DependencyProperty.Register("ControlObject", typeof(ControlObject), typeof(MPListFullConfigControl), new PropertyMetadata());

		// Using a DependencyProperty as the backing store for SelectionMode.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(Shared.RO.MPListSelectionModeEnum), typeof(MPListFullConfigControl), new PropertyMetadata(Shared.RO.MPListSelectionModeEnum.Any));


		// Using a DependencyProperty as the backing store for AvailibleEnums.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty AvailibleEnumsProperty = DependencyProperty.Register("AvailibleEnums", typeof(ObservableCollection<IDataItem>), typeof(MPListFullConfigControl), new PropertyMetadata(new ObservableCollection<IDataItem>()));

		// Using a DependencyProperty as the backing store for SelectedEnumItem.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectedEnumItemProperty = DependencyProperty.Register("SelectedEnumItem", typeof(IDataItem), typeof(MPListFullConfigControl), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for ChildEnum.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ChildEnumProperty = DependencyProperty.Register("ChildEnum", typeof(IDataItem), typeof(MPListFullConfigControl), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for IsNoUserInput.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsNoUserInputProperty = DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(MPListFullConfigControl), new PropertyMetadata(false));

		#endregion

		#region External interface


		public bool IsDefaultValueSet
		{
			get { return (bool)GetValue(IsDefaultValueSetProperty); }
			set { SetValue(IsDefaultValueSetProperty, value); }
		}

		public IDataItem DefaultValue
		{
			get { return (IDataItem)GetValue(DefaultValueProperty); }
			set { SetValue(DefaultValueProperty, value); }
		}

		/// <summary>
		/// Gets or sets a selected list item.
		/// </summary>
		public ControlObject ControlObject
		{
			get { return (ControlObject)GetValue(ControlObjectProperty); }
			set { SetValue(ControlObjectProperty, value); }
		}

		/// <summary>
		/// Gets or sets a selection modus.
		/// </summary>
		public Shared.RO.MPListSelectionModeEnum SelectionMode
		{
			get { return (Shared.RO.MPListSelectionModeEnum)GetValue(SelectionModeProperty); }
			set { SetValue(SelectionModeProperty, value); }
		}


		public ObservableCollection<IDataItem> AvailibleEnums
		{
			get { return (ObservableCollection<IDataItem>)GetValue(AvailibleEnumsProperty); }
			set { SetValue(AvailibleEnumsProperty, value); }
		}

		public IDataItem SelectedEnumItem
		{
			get { return (IDataItem)GetValue(SelectedEnumItemProperty); }
			set { SetValue(SelectedEnumItemProperty, value); }
		}

		public IDataItem ChildEnum
		{
			get { return (IDataItem)GetValue(ChildEnumProperty); }
			set { SetValue(ChildEnumProperty, value); }
		}

		public bool IsNoUserInput
		{
			get { return (bool)GetValue(IsNoUserInputProperty); }
			set { SetValue(IsNoUserInputProperty, value); }
		}

		#endregion

		/// <summary>
		/// The main custom configuration window context.
		/// </summary>
		PortalControlConfigurationFormWindowContext context;
		/// <summary>
		/// The extended question instance to which this control belongs.
		/// </summary>
		ExtendedQuestion curExtendedQuestion;
		/// <summary>
		/// All available enumerations.
		/// </summary>
		ObservableCollection<IDataItem> allEnums = new ObservableCollection<IDataItem>();


		/// <summary>
		/// Initializes a new instance of the <see cref="MPListFullConfigControl"/> class.
		/// </summary>
		public MPListFullConfigControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Make cancel foem.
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
			this.context = context;

			// The question is matched to the current wizard question by SequenceId. Every later
			// step reads its Configuration, so a matching extended question has to exist.
			curExtendedQuestion = curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions.Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

			// The default is stored as an enumeration Id. A missing key gives null, which leaves
			// IsDefaultValueSet false and DefaultValue untouched.
			Guid? defaultValueId = curExtendedQuestion.Configuration.GetValue<Guid?>("DefaultValue", null);
			this.IsDefaultValueSet = defaultValueId.HasValue;
			if (this.IsDefaultValueSet)
			{
				this.DefaultValue = ConsoleContextHelper.Instance.GetEnumeration(defaultValueId.Value);
			}

			// Questions saved without a mode load as Any.
			this.SelectionMode = curExtendedQuestion.Configuration.GetValue<Shared.RO.MPListSelectionModeEnum>("SelectionMode", Shared.RO.MPListSelectionModeEnum.Any);
			// This empties whichever collection is set now. A new collection replaces it once
			// allEnums has been gathered.
			AvailibleEnums.Clear();

			// Collect the enumerations for the classes of all templates
			ObservableCollection<ObjectTemplate> flattenedTemplates = new ObservableCollection<ObjectTemplate>();
			InstancePickerConfigControl.Flatten(flattenedTemplates, this.context.RequestOfferingWizardData.RootTemplateObjectCollection);

			foreach (ObjectTemplate objectTemplate in flattenedTemplates)
			{
				// Each template contributes its "$Class$" item. allEnums skips items it already
				// holds, so templates that share enumerations add each one only once.
				PopulateEnumProps((IDataItem)objectTemplate.DataItem["$Class$"]);
			}

			// Load available enums
			AvailibleEnums = new ObservableCollection<IDataItem>(allEnums);

			// select the enum currently assigned to the question, if ithere is one.
			if (context.OutputTokens != null && context.OutputTokens.Count == 1)
			{
				// A token is only read when there is exactly one, which is the single "List Item"
				// token that Save writes.
				QuestionOutputToken enumOutputToken = (QuestionOutputToken)context.OutputTokens[0];
				// Guid.Empty means the token was never bound to an enumeration.
				if (enumOutputToken.BoundEnumId != Guid.Empty)
				{
					IDataItem boundEnumeration = ConsoleContextHelper.Instance.GetEnumeration(enumOutputToken.BoundEnumId);
					if (boundEnumeration != null)
					{
						bool isChildEnum = false;
						SelectedEnumItem = boundEnumeration;
						// The list only holds top-level enumerations, so the bound item is walked
						// up to its root for selection. For example, a binding to a grandchild
						// runs this loop twice; the root is selected and the grandchild becomes
						// ChildEnum.
						while (SelectedEnumItem["Parent"] != null)
						{
							isChildEnum = true;
							SelectedEnumItem = (IDataItem)SelectedEnumItem["Parent"];
						}
						// Setting this to false raises Unchecked if the box was checked, and that
						// clears ChildEnum.
						checkIsBindToChild.IsChecked = isChildEnum;
						if (isChildEnum)
						{

							ChildEnum = boundEnumeration;
						}
						listAvailibleEnums.ScrollIntoView(SelectedEnumItem);
					}
				}
			}

			// Child enumeration
			Guid? childEnumId = curExtendedQuestion.Configuration.GetValue<Guid?>("ChildEnumId", null);
			// This runs after the token step, so a stored ChildEnumId overrides the child found
			// from the binding. Guid.Empty counts as no child.
			if (childEnumId.HasValue && childEnumId.Value != Guid.Empty)
			{
				checkIsBindToChild.IsChecked = true;
				ChildEnum = ConsoleContextHelper.Instance.GetEnumeration(childEnumId.Value);
			}

			// NoUserInput
			this.IsNoUserInput = curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput", false);

			// Initialize individual animation panel controls.
			commonSettingsControl.InitializeContext(context);
			externalValidationControl.InitializeContext(context);
			defaultValueScriptControl.InitializeContext(context);
		}

		/// <summary>
		/// Sorts out enumerations according to the current filter. Required to access the Name field of Service Manager enum object.
		/// </summary>
		/// <param name="item">The enum item to test.</param>
		/// <returns>true if the Name field contains the specified filter text.</returns>
		private bool EnumFilter(object item)
		{
			// An empty filter accepts every item.
			if (string.IsNullOrEmpty(filterTextBox.FilterText))
			{
				return true;
			}
			else
			{
				IDataItem enumItem = item as IDataItem;
				// This is a case-insensitive ordinal substring match on DisplayName.
				return ((string)enumItem["DisplayName"]).IndexOf(filterTextBox.FilterText, StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}

		/// <summary>
		/// Recursively scan components to spot enumeration properties.
		/// </summary>
		/// <param name="typeProjectionItem">The type projection item to parse.</param>
		private void ParseComponents(IDataItem typeProjectionItem)
		{
			// Recursion stops at items that have no ComponentCollection.
			if (typeProjectionItem.HasProperty("ComponentCollection"))
			{
				foreach (IDataItem componentItem in typeProjectionItem["ComponentCollection"] as IList<IDataItem>)
				{
					// TargetConstraint takes precedence; TargetEndpoint is used only when the
					// constraint is null.
					IDataItem classItem = componentItem["TargetConstraint"] != null ? componentItem["TargetConstraint"] as IDataItem : componentItem["TargetEndpoint"] as IDataItem;
					PopulateEnumProps(classItem);
					// Each component is scanned for its own nested components, so the depth
					// follows the projection's nesting.
					ParseComponents(componentItem);
				}
			}
		}

		/// <summary>
		/// Adds the top-level enumerations to the available enumerations and sorts the list.
		/// </summary>
		/// <param name="classItem">The class item to parse.</param>
		private void PopulateEnumProps(IDataItem classItem)
		{
			var t = (Dictionary<string, IDataItem>)classItem["PropertyCollection"];

			// Only top-level enumerations are requested. Child items are reached later through
			// their Parent chain.
			Dictionary<string, object> criteria = new Dictionary<string, object>
			{
				{ "GetTopLevelEnumerations", true }
			};
			IList<IDataItem> enums = new DataAccessQuery().QueryAdapter(criteria, null, typeof(ManagementPackEnumerationAdapter), ManagementPackEnumerationAdapter.AdapterName);
			// A null or empty result leaves allEnums unchanged, but the list is still re-sorted
			// below.
			if (enums != null && enums.Count > 0)
			{
				foreach (IDataItem enumItem in enums)
				{
					// Items already in allEnums are skipped, so repeated calls do not duplicate
					// entries.
					if (!allEnums.Contains(enumItem))
					{
						allEnums.Add(enumItem);
					}
				}
			}

			// This relies on the XAML view being a GridView whose first column is the sortable
			// "Display Name" column.
			listAvailibleEnums.CurrentSortColumn = (Microsoft.EnterpriseManagement.UI.WpfControls.SortableGridViewColumn)(listAvailibleEnums.View as System.Windows.Controls.GridView).Columns[0];
			listAvailibleEnums.Sort();
		}

		/// <summary>
		/// Saves the form content into the data structure.
		/// </summary>
		/// <returns><c>true</c> if the save has succeeded.</returns>
		public bool Save()
		{
			// do question config
			curExtendedQuestion.BaseQuestion.ControlObject.ControlConfiguration = this.context.ControlConfiguration = new Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering.ControlConfiguration();

			// create only one entry for List
			List<QuestionOutputToken> outputTokens = new List<QuestionOutputToken>();
			// A list question always produces exactly one output and one token, whether or not an
			// item is selected.
			List<AddressableOutputsAddressableOutput> outputs = new List<AddressableOutputsAddressableOutput>();

			AddressableOutputsAddressableOutput pickerControlAddressableOutput = new AddressableOutputsAddressableOutput
			{
				OutputName = "List Item",
				OutputType = ManagementPackEntityPropertyTypes.@enum.ToString()
			};
			if (SelectedEnumItem != null)
			{
				// OutputTypeMetadata holds the selected enumeration's Id as a string. When nothing
				// is selected, it stays unset.
				pickerControlAddressableOutput.OutputTypeMetadata = ((Guid)SelectedEnumItem["Id"]).ToString();
			}
			outputs.Add(pickerControlAddressableOutput);

			// Managed Types only Single Select
			QuestionOutputToken outputToken = new QuestionOutputToken(ManagementPackEntityPropertyTypes.@enum, "List Item", context.CurrentQuestion);
			if (SelectedEnumItem != null)
			{
				// Without a selection the token stays unbound, and it reloads with no selection
				// because its BoundEnumId check fails.
				outputToken.Bind(SelectedEnumItem["UnderlyingObject"]);
			}
			outputTokens.Add(outputToken);

			// The question's control object and the context are given the same token list, so both
			// see the same output.
			curExtendedQuestion.BaseQuestion.ControlObject.OutputTokens = this.context.OutputTokens = outputTokens;
			curExtendedQuestion.BaseQuestion.ControlObject.ControlConfiguration.AddressableOutputs = this.context.ControlConfiguration.AddressableOutputs = outputs.ToArray();

			// Default Value
			if (this.IsDefaultValueSet && this.DefaultValue != null)
			{
				// The Id is stored only when the flag is on and a value exists. Otherwise the key
				// is cleared, which reloads as "not set".
				curExtendedQuestion.Configuration.SetValue("DefaultValue", (Guid)this.DefaultValue["Id"]);
			}
			else
			{
				curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
			}
			curExtendedQuestion.Configuration.SetValue("SelectionMode", this.SelectionMode);

			// Bind to child
			if (ChildEnum != null)
			{
				// A child Id is stored whenever ChildEnum is non-null. Unchecking the child box
				// nulls it, and that clears the key.
				curExtendedQuestion.Configuration.SetValue("ChildEnumId", (Guid)ChildEnum["Id"]);
			}
			else
			{
				curExtendedQuestion.Configuration.SetValue("ChildEnumId", null);
			}

			// IsNoUserInput
			curExtendedQuestion.Configuration.SetValue("IsNoUserInput", this.IsNoUserInput);

			// This short-circuits: if one panel's Save returns false, the panels after it are not
			// saved.
			return commonSettingsControl.Save()
				&& externalValidationControl.Save()
				&& defaultValueScriptControl.Save();
		}

		/// <summary>
		/// Handles the Unchecked event of the checkIsBindToChild control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void checkIsBindToChild_Unchecked(object sender, RoutedEventArgs e)
		{
			// Clearing the child here makes Save write a null ChildEnumId.
			ChildEnum = null;
		}

		/// <summary>
		/// Handles the FilterTextChanged event of the filterTextBox control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
		private void filterTextBox_FilterTextChanged(object sender, System.Windows.RoutedEventArgs e)
		{
			// An empty filter restores the full list.
			if (string.IsNullOrEmpty(filterTextBox.FilterText))
			{
				AvailibleEnums = new ObservableCollection<IDataItem>(allEnums);
			}
			else
			{
				// Items with a null DisplayName never match a non-empty filter.
				AvailibleEnums = new ObservableCollection<IDataItem>(allEnums.Where(d =>
				d["DisplayName"] != null && ((string)d["DisplayName"]).IndexOf(filterTextBox.FilterText, StringComparison.InvariantCultureIgnoreCase) >= 0));
			}
			// The list scrolls to the first match, but only when something matched.
			if (AvailibleEnums.Count > 0)
			{
				listAvailibleEnums.ScrollIntoView(AvailibleEnums[0]);
			}
		}
	}
}
