/*
 * A user control that lets the user create a new item of the script class named in Constants and
 * attach it to the question bound as its DataContext, and that opens the attached item when its
 * picker is double-clicked. The add button starts the console's create-instance task, and a
 * thread-pool wait fires once that task completes. The wait then subscribes to the opened form's
 * submit event, and the submit sets ExtendedQuestion.ConditionExternalScript on the UI thread.
 * IsPage is a dependency property, false by default, that markup can set or bind.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Logique d'interaction pour ConditionControl.xaml
    /// </summary>
    public partial class ConditionControl : UserControl
    {
        /// <summary>
        /// Registered against ConditionControl with false as the default, so the property reads
        /// false until markup or a binding sets it.
        /// </summary>
        public static readonly DependencyProperty IsPageProperty = DependencyProperty.Register("IsPage", typeof(bool), typeof(ConditionControl), new PropertyMetadata(false));

        public bool IsPage
        {
            get { return (bool)GetValue(IsPageProperty); }
            set { SetValue(IsPageProperty, value); }
        }

        public ConditionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handler is async void so that it can await the polling loop below. It returns to the
        /// UI thread at each await.
        /// </summary>
        private async void butAddNewScript_Click(object sender, RoutedEventArgs e)
        {
            NavigationModelNodeBase createNode;
            // Builds a create-new-instance link for the class that ConsoleContextHelper resolves
            // from the constant, and MonitorCreatedForm then runs it. The out parameter gives a
            // node that the handler does not use afterwards, and the node used below is read again
            // through GetCreatedLinkNode.
            NavigationModelNodeTask newItemTask = NavigationTasksHelper.CreateNewInstanceLink(ConsoleContextHelper.Instance.GetClassType(Constants.Class_obsaLin_ITSMPortal_ValidationScript));
            IAsyncResult taskResult = GenericCommon.MonitorCreatedForm(null, newItemTask, out createNode, true);
            var createNodeItemCreation = FormUtilities.Instance.GetCreatedLinkNode(newItemTask) as Microsoft.EnterpriseManagement.UI.SdkDataAccess.SdkNavigationModelNodeBase;
            // Puts this control's navigation node and a false template flag into the created
            // node's context before the completion callback is registered, so the context is
            // filled in by the time the callback reads the node.
            createNodeItemCreation.NodeContext["ParentNavigationNode"] = FormUtilities.Instance.GetNavigationNode(this);
            createNodeItemCreation.NodeContext["IsTemplateMode"] = false;
            var callbackData = new CallbackData(taskResult, createNodeItemCreation, null, null);
            // Runs once on a thread-pool thread after the task's wait handle is signalled. It ends
            // the task, reads the new item's data context, and looks for the form view at or below
            // the created node's location.
            WaitOrTimerCallback newItemCreationCallback = new WaitOrTimerCallback((callbackState, timedOut) => {
                var cbData = callbackState as CallbackData;
                NavigationModel.EndExecute(cbData.Result);
                IDataItem newItem = FormUtilities.Instance.GetFormDataContext(cbData.CreatedNode);
                var fView = NavigationModel.FindView(null, cbData.CreatedNode.Location, FindViewCriteria.DescendantsOrSelf) as FormView;
                // The question is changed only when this form raises SubmittedEvent. The final
                // true registers the handler even for events that are already marked handled.
                fView.Form.AddHandler(FormEvents.SubmittedEvent, new EventHandler<FormCommandExecutedEventArgs>((sender2, evnt) =>
                {
                    // Invoke runs the assignment on the thread that owns the control, which
                    // reading DataContext requires. If the DataContext is not an ExtendedQuestion,
                    // the cast yields null.
                    this.Dispatcher.Invoke(() =>
                    {
                        (this.DataContext as ExtendedQuestion).ConditionExternalScript = newItem;
                    });
                }), true);
            });
            // The timeout is Timeout.Infinite, so the callback never runs with timedOut set to
            // true. Because executeOnlyOnce is true, the wait is not re-armed.
            ThreadPool.RegisterWaitForSingleObject(taskResult.AsyncWaitHandle, newItemCreationCallback, callbackData, Timeout.Infinite, true);
            // The click handler completes only after the form task completes, checking every 100 ms
            // without blocking the UI thread.
            while (taskResult != null && !taskResult.IsCompleted)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Opens the attached script item in a pop-out form. It does nothing when the DataContext
        /// is not an ExtendedQuestion or when no script is attached.
        /// </summary>
        private void ConditionExternalScriptPicker_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((this.DataContext as ExtendedQuestion)?.ConditionExternalScript != null)
            {
                FormUtilities.Instance.PopoutForm((this.DataContext as ExtendedQuestion)?.ConditionExternalScript);
            }
        }
    }
}
