/*
 * Shows the request offering's property mappings in a data grid and opens a mapping dialog for one
 * property at a time. The page uses the shared ROWizardData as its DataContext. Each dialog gets a
 * MappingWizardData built from the clicked row's PropertyTemplate and that same wizard data.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.ServiceManager.Sdk;
using Microsoft.EnterpriseManagement.UI.Core.Shared;
using Microsoft.EnterpriseManagement.UI.WpfToolbox;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
	/// <summary>
	/// Interaction logic for CustomMappingPage.xaml
	/// </summary>
	public partial class CustomMappingPage : WizardRegularPageBase
	{

		ROWizardData data;

		public CustomMappingPage(WizardData data)
		{
			InitializeComponent();
			DataContext = this.data = (ROWizardData)data;

		}


		private void ChangeMapping_Click(object sender, System.Windows.RoutedEventArgs e)
		{

		}

		/// <summary>
		/// On the first mouse press, focuses and selects an editable cell that is not already
		/// editing; read-only or editing cells keep the grid's default handling.
		/// </summary>
		private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Microsoft.Windows.Controls.DataGridCell cell = sender as Microsoft.Windows.Controls.DataGridCell;
			if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
			{
				if (!cell.IsFocused)
				{
					cell.Focus();
				}

				cell.IsSelected = true;
			}
		}

		private void butMultyMapping_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{

				Button button = sender as Button;
				// Only buttons whose row is a PropertyTemplate open the dialog; other clicks do
				// nothing.
				if (button != null && button.DataContext is PropertyTemplate)
				{
					PropertyTemplate mapProperty = button.DataContext as PropertyTemplate;

					// A one-step wizard hosting MappingDialogPage, titled with the localized
					// MappingPageMapPromptTitle string.
					WizardStory wizard = new WizardStory();
					wizard.WizardData = new MappingWizardData(mapProperty, data);
					wizard.WizardWindowTitle = Constants.LocalizationStrings["MappingPageMapPromptTitle"];
					wizard.AddLast(new WizardStep(Constants.LocalizationStrings["MappingPageMapPromptTitle"], typeof(MappingDialogPage), wizard.WizardData));

					PropertySheetDialog wizardDialog = new PropertySheetDialog(wizard);
					// Modal, so the handler waits here until the dialog closes.
					wizardDialog.ShowDialog();

					var result = wizard.WizardData.WizardResult;
				}
			}));
		}
	}
}
