namespace obsaLin.Migration.Helpers.WpfControls
{
    using System.Windows.Controls;

    /// <summary>
    ///   HistoryTab UserControl
    /// </summary>
    public class HistoryTab : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryTab"/> class
        /// </summary>
        public HistoryTab()
        {
            // init internal microsoft HistoryTab
            this.Content = new Microsoft.EnterpriseManagement.UI.WpfControls.HistoryTab();
        }
    }
}
