/*
 * Page that lists related service offerings in a grid and forwards add and remove clicks to the
 * wizard data's AddSO and RemoveSO.
 */
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.Windows;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public partial class RelatedServiceOfferingsPage
    {
        private ROWizardData data;

        public RelatedServiceOfferingsPage(WizardData data)
        {
            this.InitializeComponent();
            this.data = data as ROWizardData;
        }

        private void DataGridRow_Selected(object sender, RoutedEventArgs e)
        {
            // Selecting a row enables Remove.
            butRemoveSO.IsEnabled = true;
        }

        private void butAddSO_Click(object sender, RoutedEventArgs e)
        {
            this.data.AddSO();
        }

        private void butRemoveSO_Click(object sender, RoutedEventArgs e)
        {
            // RemoveSO receives the selected row, or null when the selection is not an IDataItem.
            this.data.RemoveSO(gridServiceOfferings.SelectedItem as Microsoft.EnterpriseManagement.UI.DataModel.IDataItem);
        }
    }
}
