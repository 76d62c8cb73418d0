/*
 * Lets the request offering wizard attach an external validation script and a message to one
 * question. InitializeContext finds the wizard's extended question that matches the current
 * question's sequence id. It loads any stored script id and message into the three bindable
 * properties. Save writes those properties back into that question's configuration, so
 * InitializeContext must run first. A button opens a form for a new script, and once that form is
 * submitted the created item becomes the selected instance; double-clicking the picker opens the
 * selected script's form.
 */
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common.DataModelClasses;
using Jaldania.ITSMPortal.Console.UI;

namespace obsaLin.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    public partial class ExternalValidationConfig : UserControl
    {
        /// <summary>
        /// Dependency properties let the XAML bind the enabled flag, the chosen script and the
        /// message. The flag defaults to false, so a question with no stored script starts with
        /// validation off.
        /// </summary>
        public static readonly DependencyProperty IsExternalValidationEnabledProperty = DependencyProperty.Register("IsExternalValidationEnabled", typeof(bool), typeof(ExternalValidationConfig), new PropertyMetadata(false));
        public static readonly DependencyProperty SelectedInstanceProperty = DependencyProperty.Register("SelectedInstance", typeof(IDataItem), typeof(ExternalValidationConfig), new PropertyMetadata());
        public static readonly DependencyProperty ValidationMessageProperty = DependencyProperty.Register("ValidationMessage", typeof(String), typeof(ExternalValidationConfig), new PropertyMetadata());

        public Boolean IsExternalValidationEnabled
        {
            get { return (Boolean)GetValue(IsExternalValidationEnabledProperty); }
            set { SetValue(IsExternalValidationEnabledProperty, value); }
        }

        public IDataItem SelectedInstance
        {
            get { return (IDataItem)GetValue(SelectedInstanceProperty); }
            set { SetValue(SelectedInstanceProperty, value); }
        }


        public String ValidationMessage
        {
            get { return (String)GetValue(ValidationMessageProperty); }
            set { SetValue(ValidationMessageProperty, value); }
        }

        /// <summary>
        /// Set only by InitializeContext; it is the question whose configuration Save reads and
        /// writes.
        /// </summary>
        ExtendedQuestion curExtendedQuestion;

        public ExternalValidationConfig()
        {
            InitializeComponent();
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // The match is on the base question's SequenceId, and the first extended question with
            // the current question's sequence id is the one edited here.
            curExtendedQuestion = ((ROWizardData)context.RequestOfferingWizardData).ExtendedQuestions
                                            .Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId)
                                            .FirstOrDefault();

            // A missing key yields Guid.Empty, which counts as no validation configured; the
            // properties then keep their defaults.
            var externalScriptId = curExtendedQuestion.Configuration.GetValue<Guid>("ExternalValidationScriptId", default(Guid));

            if (externalScriptId != Guid.Empty)
            {
                IsExternalValidationEnabled = true;
                ValidationMessage = curExtendedQuestion.Configuration.GetValue<String>("ExternalValidationMessage", null);
                // Resolves the stored id back to a data item so the picker can show the script.
                SelectedInstance = ConsoleContextHelper.Instance.GetInstance(externalScriptId);
            }
        }

        public Boolean Save()
        {
            if (IsExternalValidationEnabled)
            {
                // Validation that is switched on with no script chosen is rejected. False is
                // returned and nothing is written, so the previous configuration stays in place.
                if(SelectedInstance == null)
                    return false;

                // The script is stored by its $Id$ value, which is the key InitializeContext later
                // reads back as a Guid.
                curExtendedQuestion.Configuration.SetValue("ExternalValidationScriptId", SelectedInstance["$Id$"]);
                curExtendedQuestion.Configuration.SetValue("ExternalValidationMessage", ValidationMessage);
            }
            else
            {
                // Turning validation off clears both keys, so the next InitializeContext finds
                // Guid.Empty and shows validation off.
                curExtendedQuestion.Configuration.SetValue("ExternalValidationScriptId", null);
                curExtendedQuestion.Configuration.SetValue("ExternalValidationMessage", null);
            }

            return true;
        }

        private async void butAddNewScript_Click(object sender, RoutedEventArgs e)
        {
            // Opens a create form for the validation script class; the new item is picked up
            // asynchronously after that form is submitted.
            var selectedClass = ConsoleContextHelper.Instance.GetClassType(Constants.Class_obsaLin_ITSMPortal_ValidationScript);
            NavigationModelNodeTask newInstanceTask = NavigationTasksHelper.CreateNewInstanceLink(selectedClass);
            NavigationModelNodeBase itemToBeSelectedAfterCompletion;
            IAsyncResult monitorCreatedFormResult = GenericCommon.MonitorCreatedForm(null, newInstanceTask, out itemToBeSelectedAfterCompletion, true);
            SdkNavigationModelNodeBase node = FormUtilities.Instance.GetCreatedLinkNode(newInstanceTask) as SdkNavigationModelNodeBase;
            // The created node gets its parent navigation node and IsTemplateMode=false in its
            // context before the callback is registered.
            node.NodeContext[@"ParentNavigationNode"] = FormUtilities.Instance.GetNavigationNode(this);
            node.NodeContext[@"IsTemplateMode"] = false;
            CallbackData cb = new CallbackData(monitorCreatedFormResult, node, null, null);
            // Runs on a thread pool thread when the monitored creation completes. It ends the
            // navigation call and takes the new form's data item. It then hooks the form's
            // Submitted event, so that item becomes the selection only when the user submits the
            // form.
            WaitOrTimerCallback @do = delegate(object state, bool timeout)
            {
                var data = state as CallbackData;
                NavigationModel.EndExecute(data.Result);
                var newItem = FormUtilities.Instance.GetFormDataContext(data.CreatedNode);
                var view = NavigationModel.FindView(null, data.CreatedNode.Location, FindViewCriteria.ClosestToFocus);
                (view as FormView).Form.AddHandler(FormEvents.SubmittedEvent, new EventHandler<FormCommandExecutedEventArgs>((sender2, evnt) =>
                {
                    // Dependency properties can only be set from the control's own thread, so the
                    // assignment goes through its Dispatcher.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        SelectedInstance = newItem;
                    }));
                }), true);
            };
            // A timeout of -1 waits with no limit, and executeOnlyOnce set to true makes the
            // callback fire a single time.
            ThreadPool.RegisterWaitForSingleObject(monitorCreatedFormResult.AsyncWaitHandle, @do, cb, -1, true);

            // The handler completes only after the creation task reports completion, checking every
            // 100 ms without blocking the UI thread.
            while (monitorCreatedFormResult != null && !monitorCreatedFormResult.IsCompleted)
                await System.Threading.Tasks.Task.Delay(100);
        }

        private void SingleInstancePicker_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedInstance != null)
            {
                // With nothing selected a double-click does nothing; otherwise the selected script
                // opens in its own form.
                FormUtilities.Instance.PopoutForm(SelectedInstance);
            }
        }
    }
}
