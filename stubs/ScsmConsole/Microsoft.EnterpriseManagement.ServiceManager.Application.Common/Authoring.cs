// Stands in for the SCSM console's administration and authoring pieces (Microsoft.EnterpriseManagement.ServiceManager.UI.
// Administration.Common, .UI.Authoring.Template): the management pack picker and the console task that authors a
// template. Listing packs and running the template wizard are the console's work, which does not run here.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;

namespace Microsoft.EnterpriseManagement.ServiceManager.UI.Administration.Common
{
    public class SelectManagementPack : UserControl
    {
        public static readonly DependencyProperty ManagementPackItemProperty =
            DependencyProperty.Register("ManagementPackItem", typeof(IDataItem), typeof(SelectManagementPack), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IDataItem ManagementPackItem
        {
            get { return (IDataItem)GetValue(ManagementPackItemProperty); }
            set { SetValue(ManagementPackItemProperty, value); }
        }

        /// <summary>Offers sealed management packs too.</summary>
        public bool ShowSealed { get; set; }
    }
}

namespace Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.Template
{
    /// <summary>The console task that creates a template.</summary>
    public class Connector : ConsoleCommand
    {
        public override void ExecuteCommand(IList<NavigationModelNodeBase> nodes, NavigationModelNodeTask task, ICollection<string> parameters)
        {
        }
    }
}
