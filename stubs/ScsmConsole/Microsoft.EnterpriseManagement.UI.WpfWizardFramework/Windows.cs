// Stands in for the SCSM console's wizard windows (Microsoft.EnterpriseManagement.UI.WpfWizardFramework): the
// step-by-step wizard window, the property sheet and the tabbed property sheet that run a story. Each is a window
// titled after its story; moving through the pages is the console's work.
using System.Windows;

namespace Microsoft.EnterpriseManagement.UI.WpfWizardFramework
{
    public class WizardWindow : Window
    {
        public WizardWindow(WizardStory story)
        {
            Title = story.WizardWindowTitle;
        }
    }

    public class PropertySheetDialog : Window
    {
        public PropertySheetDialog(WizardStory story)
        {
            Title = story.WizardWindowTitle;
        }
    }

    public class TabbedPropertySheetDialog : Window
    {
        public TabbedPropertySheetDialog(WizardStory story)
        {
            Title = story.WizardWindowTitle;
        }
    }
}
