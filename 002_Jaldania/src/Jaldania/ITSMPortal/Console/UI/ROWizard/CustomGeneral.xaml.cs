using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.ConsoleFramework.Wpf;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.UI.Administration.Common;
using Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.Template;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.Core.Shared;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using Microsoft.EnterpriseManagement.UI.WpfControls.TemplatePicker;
using Microsoft.EnterpriseManagement.UI.WpfControls.TemplatePicker.Shared;
using Microsoft.EnterpriseManagement.UI.WpfToolbox;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
	public partial class CustomGeneralPage : WizardRegularPageBase
	{
		public ObservableCollection<ConsoleMenuItem> ConsoleMenuCollection { get; set; } = new ObservableCollection<ConsoleMenuItem>();


		/// <summary>
		/// Cast of the constructor argument; the page assumes it always receives ROWizardData and
		/// fails at construction otherwise.
		/// </summary>
		private ROWizardData wizardData;
		private SelectManagementPack selectManagementPack;


		/// <summary>
		/// Builds the template menu and management pack picker before any handlers are attached,
		/// then restores an external validation script already stored on the wizard data.
		/// </summary>
		public CustomGeneralPage(WizardData data)
		{
			InitializeComponent();
			DataContext = data;
			wizardData = (ROWizardData)data;

			LoadTemplateMenu();
			LoadManagementPackControl();

			Title = WizardResources.WizardStep_GeneralInformation;
			FinishButtonText = WizardResources.CreateButtonText;

			Loaded += CustomGeneral_Loaded;
			templateSplitButton.KeyDown += TemplateSplitButton_KeyDown;
			templateSplitButton.ButtonClick += BrowseTemplate;

			// A stored script turns the validation option on, so returning to this page or editing
			// an offering shows the earlier choice.
			if (wizardData.ExternalValidationScript != null)
			{
				externalValidationControl.IsExternalValidationEnabled = true;
				externalValidationControl.SelectedInstance = wizardData.ExternalValidationScript;
				externalValidationControl.ValidationMessage = wizardData.ExternalValidationMessage;
			}

		}

		void CustomGeneral_Loaded(object sender, RoutedEventArgs e)
		{
			textTitle.Focus();
		}

		/// <summary>
		/// Creates a new picker each time it runs and adds it to managementPackGrid. In edit mode
		/// the pack is fixed and sealed packs are shown; otherwise the picker is bound two-way to
		/// TargetMP, and its enabled state follows IsMpSelectionEnabled.
		/// </summary>
		private void LoadManagementPackControl()
		{
			selectManagementPack = new SelectManagementPack
			{
				Width = managementPackGrid.Width,
				Height = managementPackGrid.Height
			};

			this.managementPackGrid.Children.Add(selectManagementPack);

			if (wizardData.WizardMode == WizardMode.EditExisting)
			{
				this.templateSplitButton.IsEnabled = false;
				selectManagementPack.ShowSealed = true;
				selectManagementPack.IsEnabled = false;

				this.selectManagementPack.ManagementPackItem = this.wizardData.TargetMP;
			}
			else
			{
				// Set before binding so an existing TargetMP appears in the picker even before the
				// binding first pushes a value.
				if (this.wizardData.TargetMP != null)
				{
					this.selectManagementPack.ManagementPackItem = this.wizardData.TargetMP;
				}

				Binding binding = new Binding("TargetMP");
				binding.Source = this.wizardData;
				binding.Mode = BindingMode.TwoWay;

				selectManagementPack.SetBinding(SelectManagementPack.ManagementPackItemProperty, binding);

				Binding binding2 = new Binding("IsMpSelectionEnabled");
				binding2.Source = this.wizardData;

				selectManagementPack.SetBinding(SelectManagementPack.IsEnabledProperty, binding2);
			}

		}

		/// <summary>
		/// Builds the split button menu: one checkable entry per class in the given category,
		/// sorted by display name, followed by a final "create template" entry.
		/// </summary>
		private void LoadTemplateMenu()
		{
			ConsoleMenuItem consoleMenuItem = null;

			DataAccessQuery query = new DataAccessQuery();
			Dictionary<string, object> criteriaClass = new Dictionary<string, object>();
			criteriaClass.Add("ClassCriteria", String.Format(CultureInfo.InvariantCulture, "{0} IN ('{1}')", "Category", "A229EF72-8A18-3165-95D0-7E99E1DBD4B1"));
			IList<IDataItem> classesObject = query.QueryAdapter(criteriaClass, null, typeof(ManagementPackClassAdapter), ManagementPackClassAdapter.AdapterName);

			// Keyed by display name, so classes that share a name appear once, and only the first
			// one returned is kept.
			SortedList<string, IDataItem> mpsSorted = new SortedList<string, IDataItem>(classesObject.Count);
			foreach (IDataItem item in classesObject)
			{
				string serviceCategoryName = item["DisplayName"].ToString();
				if (!mpsSorted.ContainsKey(serviceCategoryName))
				{
					mpsSorted.Add(serviceCategoryName, item);
				}
			}

			foreach (IDataItem item in mpsSorted.Values)
			{
				consoleMenuItem = new ConsoleMenuItem();
				consoleMenuItem.Header = item["DisplayName"].ToString();
				consoleMenuItem.ToolTip = item["Description"].ToString();

				IEnumerable images = item["Image"] as IEnumerable;
				if (images != null)
				{
					// Uses only the first small view-item image; entries with no such image have
					// no icon.
					foreach (Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters.ImageData image in images)
					{
						if (image.Category == ImageCategory.ViewItemSmall)
						{
							MemoryStream ms = new MemoryStream(image.Bytes);
							BitmapImage myBitmapImage = new BitmapImage();
							myBitmapImage.BeginInit();
							myBitmapImage.StreamSource = ms;
							myBitmapImage.EndInit();

							consoleMenuItem.ImageSource = myBitmapImage;

							break;
						}
					}
				}

				consoleMenuItem.Click += BrowseTemplate;
				// The class Id travels in Tag; BrowseTemplate reads it to preset the picker's
				// type.
				consoleMenuItem.Tag = item["Id"];
				consoleMenuItem.IsCheckable = true;

				this.ConsoleMenuCollection.Add(consoleMenuItem);
			}


			consoleMenuItem = new ConsoleMenuItem();
			consoleMenuItem.Header = WizardResources.Button_CreateTemplate;
			consoleMenuItem.ToolTip = WizardResources.Button_CreateTemplate;
			consoleMenuItem.ImageSource = CommonHelper.GetBitmapFrame(WizardResources.Create_16);
			consoleMenuItem.Click += CreateTemplate;
			consoleMenuItem.IsCheckable = true;
			this.ConsoleMenuCollection.Add(consoleMenuItem);

			templateSplitButton.ItemsSource = ConsoleMenuCollection;

		}

		/// <summary>
		/// Shared by the split button's main click and the class menu entries. Without a Guid tag,
		/// the picker opens on the service request type.
		/// </summary>
		private void BrowseTemplate(object sender, RoutedEventArgs e)
		{
			Guid targetTypeId = ServiceCatalogConstants.ServiceRequestTypeId;

			MenuItem clickedMenuItem = e.OriginalSource as MenuItem;
			if (clickedMenuItem != null)
			{
				// Entries are checkable only so they react to clicks; unchecking keeps them from
				// staying ticked.
				clickedMenuItem.IsChecked = false;

				if (clickedMenuItem.Tag is Guid)
				{
					targetTypeId = (Guid)clickedMenuItem.Tag;
				}
			}

			TemplatePickerDialog templatePicker = new TemplatePickerDialog();
			templatePicker.SelectedTypeId = targetTypeId;
			templatePicker.TemplateTargetType = TemplateType.ServiceRequest;
			templatePicker.AllowCategorySelection = false;

			templatePicker.ShowDialog();

			if (templatePicker.DialogResult.HasValue && templatePicker.DialogResult.Value)
			{
				IDataItem template = templatePicker.PickedTemplate;
				if (template != null)
				{
					// SetTemplate runs only when the picked template differs by Id, so picking the
					// same template again leaves the wizard data unchanged.
					if (this.wizardData.Template == null || (Guid)this.wizardData.Template["Id"] != (Guid)template["Id"])
					{
						this.wizardData.SetTemplate(template);
					}

					if (this.wizardData.Template != null)
					{
						// The template's own pack is read through the console's management group.
						IManagementGroupSession mgSession = (IManagementGroupSession)((IServiceContainer)FrameworkServices.GetService(typeof(IServiceContainer))).GetService(typeof(IManagementGroupSession));
						Guid templateMpId = mgSession.ManagementGroup.Templates.GetObjectTemplate((Guid)this.wizardData.Template["Id"]).GetManagementPack().Id;
						Guid selectedMpId = Guid.Empty;
						if (this.selectManagementPack != null && this.selectManagementPack.ManagementPackItem != null)
						{
							selectedMpId = (Guid)this.selectManagementPack.ManagementPackItem["Id"];
						}

						// A mismatch rebuilds the picker through LoadManagementPackControl.
						if (templateMpId != selectedMpId)
						{
							LoadManagementPackControl();
						}
					}
				}
			}
		}


		/// <summary>
		/// Opens template creation through the Connector console command, with no navigation nodes
		/// or parameters.
		/// </summary>
		private void CreateTemplate(object sender, RoutedEventArgs e)
		{
			MenuItem clickedMenuItem = e.OriginalSource as MenuItem;
			if (clickedMenuItem != null)
			{
				clickedMenuItem.IsChecked = false;
			}

			ConsoleCommand consoleCommand = new Connector();
			consoleCommand.ExecuteCommand(new NavigationModelNode[0], null, new String[0]);
		}


		private void BrowseImage(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog oOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
			oOpenFileDialog.Filter = "Image Files (*.bmp;*.png;*.jpg;*.gif)|*.bmp;*.png;*.jpg;*.gif|All Files (*.*)|*.*";
			System.Windows.Forms.DialogResult oOpenDialogResult = oOpenFileDialog.ShowDialog();

			if (oOpenDialogResult.Equals(System.Windows.Forms.DialogResult.OK) && !string.IsNullOrEmpty(oOpenFileDialog.FileName))
			{
				if (this.wizardData != null)
				{
					try
					{
						// The image is decoded first so that a file that is not an image throws
						// here, before Offering["Image"] is changed.
						BitmapImage bitmap = new BitmapImage();
						bitmap.BeginInit();
						bitmap.UriSource = new Uri(oOpenFileDialog.FileName, UriKind.RelativeOrAbsolute);
						bitmap.CacheOption = BitmapCacheOption.OnLoad;
						bitmap.EndInit();
						// The offering stores a stream over the file's raw bytes, not the decoded
						// bitmap.
						this.wizardData.Offering["Image"] = new MemoryStream(System.IO.File.ReadAllBytes(oOpenFileDialog.FileName));

						// Refreshed by hand because assigning an indexer entry on Offering does
						// not by itself update the Image binding.
						offeringImage.GetBindingExpression(Image.SourceProperty).UpdateTarget();
					}
					catch (Exception)
					{
						CommonHelper.ShowInformationDialog(WizardResources.CannotSelectImage);
					}
				}
			}
		}


		/// <summary>
		/// Pushes pending text edits into the bindings, then validates on forward moves only, so
		/// Back always works. The validation settings are written to the wizard data even when
		/// navigation is cancelled.
		/// </summary>
		public override void SaveState(SavePageEventArgs e)
		{
			BindingHelper.UpdateBindingSourceForVisualTree(this, DependencyPropertyScope.TextChanged);
			templateSplitButton.IsDropdownOpen = false;

			if (e.Direction != NavigationDirection.Previous)
			{
				if (Validate() == false)
				{
					e.CancelNavigation = true;
				}
			}

			if (externalValidationControl.IsExternalValidationEnabled && externalValidationControl.SelectedInstance != null)
			{
				wizardData.ExternalValidationScript = externalValidationControl.SelectedInstance;
				wizardData.ExternalValidationMessage = externalValidationControl.ValidationMessage;
			}
			else
			{
				// A disabled option, or one with no script chosen, clears both the script and the
				// message.
				wizardData.ExternalValidationScript = null;
				wizardData.ExternalValidationMessage = "";
			}

			base.SaveState(e);
		}

		/// <summary>
		/// Reports only the first missing field. Redirect offerings need no template, but every
		/// offering needs a target management pack.
		/// </summary>
		private Boolean Validate()
		{
			String errorString = null;
			if (!this.wizardData.IsRedirectRO && this.wizardData.Template == null)
			{
				errorString = WizardResources.RequiredFieldTemplate;
			}
			else if (this.wizardData.TargetMP == null)
			{
				errorString = WizardResources.RequiredFieldManagementPack;
			}

			if (errorString != null)
			{
				CommonHelper.ShowInformationDialog(errorString);

				return false;
			}

			if (externalValidationControl.IsExternalValidationEnabled == true && externalValidationControl.SelectedInstance == null)
			{
				CommonHelper.ShowInformationDialog("Please choose external validation script or disable this option");
				return false;
			}

			return true;
		}



		/// <summary>
		/// Enter without Alt opens the closed dropdown and makes its menu focusable so the keyboard
		/// can move through the entries.
		/// </summary>
		void TemplateSplitButton_KeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Handled && Keyboard.IsKeyDown(Key.Return)
				&& (Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt && !this.templateSplitButton.IsDropdownOpen)
			{
				if (this.templateSplitButton.DropDownMenu != null)
				{
					this.templateSplitButton.DropDownMenu.Focusable = true;
				}
				this.templateSplitButton.IsDropdownOpen = true;
				e.Handled = true;
			}
		}

	}
}
