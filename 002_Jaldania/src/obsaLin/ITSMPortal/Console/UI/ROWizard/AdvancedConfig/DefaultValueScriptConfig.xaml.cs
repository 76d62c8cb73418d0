/*
 * A WPF user control that edits the default-value-script settings of one request-offering wizard
 * question. InitializeContext finds the question being configured and builds a checklist that
 * holds every question. If a script id is stored in that question's Configuration, it also turns
 * the feature on, loads the script instance and ticks the questions whose ids are stored. Save
 * writes the picked instance id and the ticked question ids back into the same Configuration, or
 * sets both keys to null when the feature is off. InitializeContext must run before Save, because
 * Save uses the question it stored. The add button opens a creation form and picks the new item
 * once that form is submitted.
 */
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.Runtime;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.Shared.Extensions;
using Microsoft.EnterpriseManagement.UI.SMPortal;
using Jaldania.ITSMPortal.Console.UI;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DataObject = Microsoft.EnterpriseManagement.Common.DataObject;

namespace obsaLin.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Interaction logic for DefaultValueScriptConfig.xaml
    /// </summary>
    public partial class DefaultValueScriptConfig : UserControl
    {

        /// <summary>
        /// Backs the enable switch. It defaults to false, so the feature stays off until
        /// InitializeContext finds a stored script id.
        /// </summary>
        public static readonly DependencyProperty IsDefaultValueScriptEnabledProperty =
            DependencyProperty.Register("IsDefaultValueScriptEnabled", typeof(bool), typeof(DefaultValueScriptConfig), new PropertyMetadata(false));

        public bool IsDefaultValueScriptEnabled
        {
            get { return (bool)GetValue(IsDefaultValueScriptEnabledProperty); }
            set { SetValue(IsDefaultValueScriptEnabledProperty, value); }
        }

        /// <summary>
        /// Holds the chosen script instance. Null means nothing is picked, and Save refuses that
        /// while the feature is enabled.
        /// </summary>
        public static readonly DependencyProperty SelectedInstanceProperty =
            DependencyProperty.Register("SelectedInstance", typeof(IDataItem), typeof(DefaultValueScriptConfig), new PropertyMetadata(null));

        public IDataItem SelectedInstance
        {
            get { return (IDataItem)GetValue(SelectedInstanceProperty); }
            set { SetValue(SelectedInstanceProperty, value); }
        }

        /// <summary>
        /// Set by InitializeContext and used by Save. Its Configuration is where both methods read
        /// and write the two settings.
        /// </summary>
        private ExtendedQuestion curExtendedQuestion = null;

        /// <summary>
        /// One checklist row: a question's id and prompt, plus whether answering that question
        /// should re-run the default value script.
        /// </summary>
        public class SetDefaultValueModel
        {
            public bool IsUpdateDefaultValue { get; set; }
            public Guid QuestionId { get; set; }
            public string QuestionPrompt { get; set; }
        }

        /// <summary>
        /// Filled once by InitializeContext and read by Save to collect the ticked ids.
        /// </summary>
        public ObservableCollection<SetDefaultValueModel> UpdateDefaultValuesList { get; } = new ObservableCollection<SetDefaultValueModel>();

        public DefaultValueScriptConfig()
        {
            this.InitializeComponent();
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // Picks the first extended question whose SequenceId matches the context's current
            // question.
            curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions.Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

            // Every question gets a row, the current one included, and each row starts unticked.
            List<SetDefaultValueModel> AllQuestions = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions
                        .Select(q => new SetDefaultValueModel() { IsUpdateDefaultValue = false, QuestionId = q.BaseQuestion.Id, QuestionPrompt = q.BaseQuestion.DisplayName })
                        .ToList();

            // Guid.Empty here means no script is configured, so every row stays unticked and the
            // switch stays off.
            Guid defaultValueScriptId = curExtendedQuestion.Configuration.GetValue("DefaultValueScriptId", Guid.Empty);

            if (defaultValueScriptId != Guid.Empty)
            {
                IsDefaultValueScriptEnabled = true;
                SelectedInstance = ConsoleContextHelper.Instance.GetInstance(defaultValueScriptId);

                // Save writes this value as comma-separated ids in "N" format, for example
                // "id1,id2". The Guid constructor accepts that form as well as the hyphenated one.
                string updateOnAnswerVals = curExtendedQuestion.Configuration.GetValue<string>("DefaultValueScriptUpdateOn", null);
                if (!String.IsNullOrEmpty(updateOnAnswerVals))
                {
                    // This query is deferred, so each Contains call in the loop splits and parses
                    // the string again.
                    IEnumerable<Guid> updateOn = updateOnAnswerVals.Split(',').Select(id => new Guid(id));
                    foreach (SetDefaultValueModel question in AllQuestions)
                    {
                        question.IsUpdateDefaultValue = updateOn.Contains(question.QuestionId);
                    }
                }
            }

            // SetDefaultValueModel raises no change notifications, so the flags are set before the
            // rows enter the bound collection.
            foreach (SetDefaultValueModel question in AllQuestions)
            {
                UpdateDefaultValuesList.Add(question);
            }

        }

        public Boolean Save()
        {
            // Save returns false only when the feature is on and no instance is picked.
            if (IsDefaultValueScriptEnabled)
            {
                if (SelectedInstance == null)
                {
                    // Selection isn't valid - don't let them save
                    return false;
                }

                // Stores the picked instance's "$Id$" value as the script reference.
                curExtendedQuestion.Configuration.SetValue("DefaultValueScriptId", SelectedInstance["$Id$"]);
                // Only ticked rows are kept, in list order. If none are ticked the result is an
                // empty string, which InitializeContext treats the same as no list.
                curExtendedQuestion.Configuration.SetValue("DefaultValueScriptUpdateOn", string.Join(",", UpdateDefaultValuesList.Where(v => v.IsUpdateDefaultValue).Select(v => v.QuestionId.ToString("N")).ToArray()));
            }
            else
            {
                // Disabling sets both settings to null.
                curExtendedQuestion.Configuration.SetValue("DefaultValueScriptId", null);
                curExtendedQuestion.Configuration.SetValue("DefaultValueScriptUpdateOn", null);
            }
            return true;
        }

        private async void butAddNewScript_Click(object sender, RoutedEventArgs e)
        {
            NavigationModelNodeBase CreatedNode;
            // Builds a navigation task that creates a new instance of the default value script
            // class.
            NavigationModelNodeTask nextNode = NavigationTasksHelper.CreateNewInstanceLink(ConsoleContextHelper.Instance.GetClassType(Constants.Class_obsaLin_ITSMPortal_DefaultValueScript));
            // The returned state completes when the monitored creation form finishes.
            IAsyncResult state = GenericCommon.MonitorCreatedForm(null, nextNode, out CreatedNode, true);
            ObjectNavigationModelNodeBase newInstanceNode = Microsoft.EnterpriseManagement.GenericForm.FormUtilities.Instance.GetCreatedLinkNode(nextNode) as SdkNavigationModelNodeBase;
            // Ties the new form's node to this control's navigation node and marks it as not in
            // template mode.
            newInstanceNode.NodeContext["ParentNavigationNode"] = Microsoft.EnterpriseManagement.GenericForm.FormUtilities.Instance.GetNavigationNode(this);
            newInstanceNode.NodeContext["IsTemplateMode"] = false;
            CallbackData cbd = new CallbackData(state, newInstanceNode, null, null);
            // Runs on a thread-pool thread once state's wait handle signals. It ends the
            // navigation, gets the new item's data context and subscribes to its form's submitted
            // event.
            WaitOrTimerCallback callback = (Object obj, Boolean tmt) =>
            {
                CallbackData dt = obj as CallbackData;
                NavigationModel.EndExecute(dt.Result);
                IDataItem newItem = Microsoft.EnterpriseManagement.GenericForm.FormUtilities.Instance.GetFormDataContext(dt.CreatedNode);
                var frmView1 = NavigationModel.FindView(null, dt.CreatedNode.Location, FindViewCriteria.MatchAnyCriteria) as FormView;
                
                frmView1.Form.AddHandler(FormEvents.SubmittedEvent, new EventHandler<FormCommandExecutedEventArgs>((sender2, evnt) =>
                {
                    // The submitted handler can run off the UI thread, so the dependency property
                    // is set through the control's Dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.SelectedInstance = newItem;
                    });
                }), true);

            };
            // With an infinite timeout and executeOnlyOnce set to true, the callback runs once,
            // after completion.
            ThreadPool.RegisterWaitForSingleObject(state.AsyncWaitHandle,
                  callback, cbd, System.Threading.Timeout.Infinite, true);

            //Wait for monitor form to be completed.
            while (state != null && state.IsCompleted == false)
            {
                // Polls every 100 ms. The await returns control to the UI thread between checks,
                // so the window stays responsive.
                await System.Threading.Tasks.Task.Delay(100);
            }
        }

        private void SingleInstancePicker_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click opens the selected instance in its own form. Nothing happens while no
            // instance is selected.
            if (SelectedInstance != null)
            {
                Microsoft.EnterpriseManagement.GenericForm.FormUtilities.Instance.PopoutForm(SelectedInstance);
            }
        }
    }
}
