// Stands in for the SCSM console's forms infrastructure (Microsoft.EnterpriseManagement.UI.FormsInfra and
// Microsoft.EnterpriseManagement.GenericForm): creating a form by type name, the form events, and the helpers that
// tie a form to the console's navigation. No console navigation runs here: no form is in template mode, none is
// opened or popped out, and no created node or parent node is known.
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.FormsInfra
{
    public class PreviewFormCommandEventArgs : RoutedEventArgs
    {
    }

    public class FormCommandExecutedEventArgs : RoutedEventArgs
    {
    }

    public static class FormEvents
    {
        /// <summary>Raised on a form before its item is saved.</summary>
        public static readonly RoutedEvent PreviewSubmitEvent =
            EventManager.RegisterRoutedEvent("PreviewSubmit", RoutingStrategy.Tunnel, typeof(EventHandler<PreviewFormCommandEventArgs>), typeof(FormEvents));

        /// <summary>Raised on a form after its item was saved.</summary>
        public static readonly RoutedEvent SubmittedEvent =
            EventManager.RegisterRoutedEvent("Submitted", RoutingStrategy.Bubble, typeof(EventHandler<FormCommandExecutedEventArgs>), typeof(FormEvents));
    }

    /// <summary>A view of the console that shows a form.</summary>
    public class FormView
    {
        public FrameworkElement Form { get; set; }
    }

    public static class FormViewController
    {
        /// <summary>Creates the form <paramref name="typeName"/> of the assembly <paramref name="assemblyName"/>.</summary>
        public static FrameworkElement CreateForm(string assemblyName, string typeName)
        {
            return (FrameworkElement)Activator.CreateInstance(Assembly.Load(assemblyName).GetType(typeName, true));
        }
    }
}

namespace Microsoft.EnterpriseManagement.GenericForm
{
    public class FormUtilities
    {
        public static FormUtilities Instance { get; } = new FormUtilities();

        public bool IsFormInTemplateMode(FrameworkElement form)
        {
            return false;
        }

        /// <summary>The display name of the template the form edits in template mode.</summary>
        public string GetTemplateItemDisplayName(FrameworkElement form)
        {
            return null;
        }

        public NavigationModelNodeBase GetNavigationNode(FrameworkElement form)
        {
            return null;
        }

        /// <summary>The node of the item the task's new-item form created.</summary>
        public NavigationModelNodeBase GetCreatedLinkNode(NavigationModelNodeTask task)
        {
            return null;
        }

        public IDataItem GetFormDataContext(NavigationModelNodeBase node)
        {
            return null;
        }

        /// <summary>Opens the item in a form of its own.</summary>
        public void PopoutForm(IDataItem item)
        {
        }

        /// <summary>Opens the form of the work item the item belongs to.</summary>
        public void OpenParentWI(IDataItem item)
        {
        }
    }

    public static class GenericCommon
    {
        /// <summary>
        /// Follows the new-item form the task opens until it closes; no form opens here, so the result is complete at
        /// once and no node was created.
        /// </summary>
        public static IAsyncResult MonitorCreatedForm(object owner, NavigationModelNodeTask task, out NavigationModelNodeBase createdNode, bool selectCreatedItem)
        {
            createdNode = null;
            return Task.CompletedTask;
        }
    }
}
