/*
 * Lists the wizard's questions in a grid and lets the user edit the selected question's control
 * settings in a modal window. The constructor binds the grid to a view over the shared wizard
 * data, and LoadState rebinds it so edits made elsewhere show up. The configure button, or a
 * double-click on a configurable row, builds a context from the question and the wizard data and
 * shows a form chosen by the question's control type. It then checks every dependent question for
 * consumed tokens that no longer match, and commits the edits only when nothing breaks or the user
 * agrees to reset the broken dependents. The advanced button opens a separate form, and only for
 * instance picker questions.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.Windows;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig;
using Microsoft.EnterpriseManagement.UI.DataModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{

    /// <summary>
    /// Interaction logic for CustomConfigureQuestionPage.xaml
    /// </summary>
    public partial class CustomConfigureQuestionPage : WizardRegularPageBase
    {
        /// <summary>
        /// Wizard state shared by every page; it is this page's DataContext and supplies the
        /// questions, token contexts and target management pack.
        /// </summary>
        private ROWizardData data;
        /// <summary>
        /// View over data.Questions; the grid is always bound to its View, so clearing and
        /// reassigning ItemsSource makes the grid rebuild its rows.
        /// </summary>
        private CollectionViewSource cvs;

        public CustomConfigureQuestionPage(WizardData data)
        {
            this.InitializeComponent();
            // The explicit cast throws InvalidCastException if the wizard passes any other
            // WizardData type.
            DataContext = this.data = (ROWizardData)data;
            this.Title = WizardResources.WizardStep_ConfigureQuestionPages;
            this.FinishButtonText = WizardResources.CreateButtonText;

            // The system warning icon is a System.Drawing icon, so the helper converts it to a WPF
            // bitmap source before the Image can show it.
            this.warningImage.Source = CommonHelper.GetBitmapSource(System.Drawing.SystemIcons.Warning.ToBitmap());

            this.cvs = new CollectionViewSource();
            this.cvs.Source = this.data.Questions;
            this.questionGrid.ItemsSource = this.cvs.View;
        }

        public override void LoadState(LoadPageEventArgs e)
        {
            base.LoadState(e);
            // Reassigning the same view alone would not count as a change, so clearing ItemsSource
            // first forces the grid to regenerate rows when the page is shown again.
            this.questionGrid.ItemsSource = null;
            this.questionGrid.ItemsSource = this.cvs.View;
        }

        private void butAdvancedConfig_Click(object sender, RoutedEventArgs e)
        {
            ControlConfigurationWindow frmPopup = new ControlConfigurationWindow();
            Question question = this.questionGrid.SelectedItem as Question;

            // Passed as the first argument to FormViewController.CreateForm together with the full
            // type name of the chosen config control.
            string className = "Jaldania.ITSMPortal.Console.UI";
            string strControlConfigurationFormName = "";

            // Only InstancePicker sets a form name; for every other control type the name stays
            // empty and the click does nothing.
            switch (question.GetPortalEnumValue())
            {
                case PortalControlsEnum.InstancePicker:
                    strControlConfigurationFormName = typeof(InstancePickerConfigControl).FullName;
                    break;
                case PortalControlsEnum.UNKNOWN:
                    break;
                case PortalControlsEnum.Boolean:
                    break;
                case PortalControlsEnum.DateTime:
                    break;
                case PortalControlsEnum.Double:
                    break;
                case PortalControlsEnum.FileAttachment:
                    break;
                case PortalControlsEnum.InlineList:
                    break;
                case PortalControlsEnum.Integer:
                    break;
                case PortalControlsEnum.List:
                    break;
                case PortalControlsEnum.String:
                    break;
            }

            if (!string.IsNullOrEmpty(strControlConfigurationFormName))
            {
                // OutputTokens come from CloneTokens rather than the question's own list, and
                // QuestionToTokenList uses the grid's SelectedIndex, so the token context follows
                // the question's row position.
                PortalControlConfigurationFormWindowContext context = new PortalControlConfigurationFormWindowContext(frmPopup)
                {
                    RequestOfferingWizardData = (RequestOfferingWizardData)data,
                    ControlConfiguration = question.ControlObject.ControlConfiguration,
                    QuestionToConsumedTokensList = question.ControlObject.TokenDependencies,
                    OutputTokens = QuestionCollectionUtility.CloneTokens(question.ControlObject.OutputTokens),
                    QuestionToTokenList = data.GetTokenContext(questionGrid.SelectedIndex),
                    CurrentQuestion = question,
                    ManagementPackItem = ((OfferingWizardData)data).TargetMP
                };

                // Returns before any form is created, so the popup window constructed above is
                // never shown.
                if (context.ControlConfiguration == null)
                {
                    // need to alert if control has not been configured successfully


                    MessageBox.Show(Constants.LocalizationStrings["ConfigPageQeuryResultNotConfiguredText"],
                        Constants.LocalizationStrings["ConfigPageQeuryResultNotConfiguredTitle"],
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Asterisk);

                    return;
                }

                FrameworkElement element = FormViewController.CreateForm(className, strControlConfigurationFormName);
                frmPopup.DataContext = context;
                // The cast throws InvalidCastException if the created form does not implement
                // IPortalControlConfigurationForm; the form gets the context before it is
                // displayed.
                var portalControlConfigurationForm = (IPortalControlConfigurationForm)element;
                portalControlConfigurationForm.InitializeContext(context);

                frmPopup.FormHost.Content = element;
                // Window height follows the hosted form, while width stays as the window defines
                // it.
                frmPopup.SizeToContent = SizeToContent.Height;
                // Blocks until the window closes; nothing is copied back here, so the form acts
                // only through the context it received.
                frmPopup.ShowDialog();
            }
        }

        private void configureButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception in the flow, including the missing-form error below, is shown in an
            // error dialog instead of leaving the click handler.
            try
            {
                ControlConfigurationWindow frmPopup = new ControlConfigurationWindow();
                Question question = this.questionGrid.SelectedItem as Question;
                PortalControlConfigurationFormWindowContext context = new PortalControlConfigurationFormWindowContext(frmPopup)
                {
                    RequestOfferingWizardData = (RequestOfferingWizardData)data,
                    ControlConfiguration = question.ControlObject.ControlConfiguration,
                    QuestionToConsumedTokensList = question.ControlObject.TokenDependencies,
                    OutputTokens = QuestionCollectionUtility.CloneTokens(question.ControlObject.OutputTokens),
                    QuestionToTokenList = data.GetTokenContext(questionGrid.SelectedIndex),
                    CurrentQuestion = question,
                    ManagementPackItem = ((OfferingWizardData)data).TargetMP
                };
                FrameworkElement element = null;
                // The question's own form is located through its FormItem: the Assembly item's
                // QualifiedName and the TypeName string; without a FormItem, element stays null.
                if (question.ControlObject != null && question.ControlObject.FormItem != null)
                {
                    string assemblyName = ((question.ControlObject.FormItem["Assembly"] as IDataItem)["QualifiedName"]) as string;
                    string typeName = question.ControlObject.FormItem["TypeName"] as string;

                    element = FormViewController.CreateForm(assemblyName, typeName);
                    // Raised as ArgumentNullException so the catch below reports which type and
                    // assembly could not be resolved.
                    if (element == null)
                        throw new ArgumentNullException("element", string.Format("Unable to find form by class '{0}' in assembly '{1}'", typeName, assemblyName));

                    // When the form has a ScrollViewer named scvMainContent holding a Grid, the
                    // grid gets 20 on the left, top and right and 0 at the bottom to fit inside
                    // the popup.
                    var mainContent = element.FindName("scvMainContent");
                    if (mainContent is ScrollViewer)
                    {
                        Grid grid = (mainContent as ScrollViewer).Content as Grid;
                        if (grid != null) grid.Margin = new Thickness(20, 20, 20, 0);
                    }
                }
                ConfigPanel configObject = null;
                // DateTime, Double, Integer, String, FileAttachment and InlineList wrap the
                // question's form with a type-specific config control in a ConfigPanel that gets
                // the context; Boolean and List replace element with a standalone form; other
                // values host element as it is.
                switch (question.GetPortalEnumValue())
                {
                    case PortalControlsEnum.DateTime:
                        configObject = new ConfigPanel(element, new DateTimeConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    case PortalControlsEnum.Boolean:
                        // The question's own form is dropped here; element now refers to the
                        // BooleanConfigControl form, and that is what receives the context below.
                        element = FormViewController.CreateForm(typeof(BooleanConfigControl).Assembly.FullName, typeof(BooleanConfigControl).FullName);
                        frmPopup.FormHost.Content = element;

                        break;
                    case PortalControlsEnum.Double:
                        configObject = new ConfigPanel(element, new DoubleConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    case PortalControlsEnum.Integer:
                        configObject = new ConfigPanel(element, new IntegerConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    case PortalControlsEnum.String:
                        configObject = new ConfigPanel(element, new StringConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    case PortalControlsEnum.List:
                        element = Microsoft.EnterpriseManagement.UI.FormsInfra.FormViewController.CreateForm(typeof(MPListFullConfigControl).Assembly.FullName, typeof(MPListFullConfigControl).FullName);
                        // The list config form is made its own DataContext, so its bindings
                        // resolve against the form rather than the window's context.
                        element.DataContext = element;
                        frmPopup.FormHost.Content = element;
                        break;
                    case PortalControlsEnum.FileAttachment:
                        configObject = new ConfigPanel(element, new AttachmentConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    case PortalControlsEnum.InlineList:
                        configObject = new ConfigPanel(element, new InlineListConfigControl());
                        configObject.InitializeContext(context);
                        frmPopup.FormHost.Content = configObject;

                        break;
                    default:

                        frmPopup.FormHost.Content = element;

                        break;
                }


                // Bindings in the window resolve against the same context object the forms edit.
                frmPopup.DataContext = context;

                // For the wrapped cases element is the question's form, not the ConfigPanel, so
                // both the panel and the form receive the same context.
                var portalControlConfigurationForm = (IPortalControlConfigurationForm)element;
                portalControlConfigurationForm.InitializeContext(context);
                frmPopup.ShowDialog();

                // After the dialog closes, every question that consumes tokens from this one is
                // checked against the edited output tokens.
                List<Question> dependentQuestions = data.GetDependentQuestions(question);
                List<Question> errorQuestions = new List<Question>();
                Dictionary<Question, List<QuestionOutputToken>> errorQuestionTokens = new Dictionary<Question, List<QuestionOutputToken>>();
                foreach (Question dependentQuestion in dependentQuestions)
                {
                    // TokenDependencies is keyed by the producing question and lists the tokens
                    // this dependent consumes from it.
                    List<QuestionOutputToken> usedTokens = dependentQuestion.ControlObject.TokenDependencies[question];
                    List<QuestionOutputToken> unmappableUsedTokens = new List<QuestionOutputToken>();
                    foreach (QuestionOutputToken usedToken in usedTokens)
                    {
                        // A consumed token is flagged when no edited token equals it, when the
                        // match is not Mappable, or when the match is an enum bound to a different
                        // enum; for example, a token bound to enum A against a match bound to B is
                        // flagged, but one with an empty BoundEnumId is not.
                        QuestionOutputToken cachedOutputToken = context.OutputTokens.Where(x => x == usedToken).FirstOrDefault();
                        if (cachedOutputToken == null)
                        {
                            //if localization has changed, we might not be able to find it now.
                            unmappableUsedTokens.Add(usedToken);
                            //unrecoverable
                        }
                        else
                        {

                            if (!cachedOutputToken.Mappable)
                            {
                                unmappableUsedTokens.Add(usedToken);
                                //unrecoverable
                            }
                            else
                            {
                                if (cachedOutputToken.PropertyType == Microsoft.EnterpriseManagement.Configuration.ManagementPackEntityPropertyTypes.@enum &&
                                    usedToken.BoundEnumId != Guid.Empty &&
                                    usedToken.BoundEnumId != cachedOutputToken.BoundEnumId
                                    )
                                {
                                    unmappableUsedTokens.Add(usedToken);
                                    //unrecoverable
                                }
                            }
                        }
                    }
                    // A dependent counts as broken when at least one of its consumed tokens was
                    // flagged.
                    if (unmappableUsedTokens.Count > 0)
                    {
                        errorQuestionTokens[dependentQuestion] = unmappableUsedTokens;
                        errorQuestions.Add(dependentQuestion);
                    }
                }
                bool reset = false;
                if (errorQuestions.Count > 0)
                {
                    // Each broken dependent maps to a one-item list holding the edited question,
                    // the shape GetDependencyErrorString takes for building the message.
                    Dictionary<Question, List<Question>> dependentQuestionLists = new Dictionary<Question, List<Question>>();
                    List<Question> dependeeQuestion = new List<Question> { question };
                    foreach (Question errorQuestion in errorQuestions)
                    {
                        dependentQuestionLists[errorQuestion] = dependeeQuestion;
                    }

                    // Yes resets every broken dependent's control and lets the commit run; No
                    // leaves reset false, so the context's edits are discarded and the question
                    // keeps its previous configuration.
                    if (MessageBox.Show(QuestionCollectionUtility.GetDependencyErrorString(dependentQuestionLists),
                        WizardResources.Error_DependencyTitle,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation)
                        == MessageBoxResult.Yes)
                    {
                        reset = true;
                        foreach (Question errorQuestion in errorQuestions)
                        {
                            errorQuestion.ControlObject.Reset();
                        }
                    }
                }
                else
                {
                    // With no broken dependents the edits are committed without asking.
                    reset = true;
                }
                if (reset)
                {
                    // Commit step: configuration, consumed-token map and target management pack
                    // are copied from the context back into the question and wizard data, then the
                    // grid is rebound to show them.
                    question.ControlObject.ControlConfiguration = context.ControlConfiguration;

                    question.ControlObject.TokenDependencies = context.QuestionToConsumedTokensList;
                    data.TargetMP = context.ManagementPackItem;
                    //refresh question objects
                    questionGrid.ItemsSource = null;
                    questionGrid.ItemsSource = cvs.View;
                }
            }
            catch (Exception ex)
            {
                // The exception's message is shown with Error severity; the question is left
                // unchanged unless the commit above had already run.
                CommonHelper.ShowErrorDialog(ex, ex.Message, ConsoleJobExceptionSeverity.Error);
            }
        }

        private void DataGridRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The sender is the Microsoft.Windows.Controls DataGridRow whose DataContext holds the
            // row's question.
            Question question = (sender as Microsoft.Windows.Controls.DataGridRow).DataContext as Question;
            // Rows with no control object, or whose control is not configurable, ignore the
            // double-click.
            if (question != null && question.ControlObject != null && question.ControlObject.IsConfigurable)
            {
                // The shared handler works on questionGrid.SelectedItem, not on the row checked
                // here.
                configureButton_Click(sender, new RoutedEventArgs());
            }
        }

        private void DataGridRowSelected(object sender, RoutedEventArgs e)
        {
            // Any row selection enables the configure button; nothing in this page disables it
            // again.
            this.configureButton.IsEnabled = true;
        }
    }
}
