using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Shows a question control's own configuration form with the extension's settings control for that
    /// control type below it, in one configuration window. The caller gives the form its context itself;
    /// InitializeContext here gives it to the settings control. Saving or cancelling the window saves or
    /// cancels both, the form first.
    /// </summary>
    public class ConfigPanel : StackPanel, IPortalControlConfigurationForm
    {
        private readonly FrameworkElement form;
        private readonly IPortalControlConfigurationForm configControl;

        public ConfigPanel(FrameworkElement form, IPortalControlConfigurationForm configControl)
        {
            this.form = form;
            this.configControl = configControl;
            this.Children.Add(form);
            this.Children.Add((UIElement)configControl);
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            this.configControl.InitializeContext(context);
        }

        public bool Save()
        {
            return ((IPortalControlConfigurationForm)this.form).Save() && this.configControl.Save();
        }

        public bool Cancel()
        {
            return ((IPortalControlConfigurationForm)this.form).Cancel() && this.configControl.Cancel();
        }
    }
}
