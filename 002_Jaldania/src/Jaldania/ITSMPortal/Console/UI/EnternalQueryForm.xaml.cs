/*
 * Edits the settings of a question control whose data comes from an external query: a PowerShell
 * script, a SQL query or a CSV source. InitializeContext loads the stored XML into an
 * ExternalQueryFieldConfiguration, which becomes the DataContext. It also sets the three mutually
 * exclusive query-type flags and builds the list of questions that can trigger a refresh. The
 * button handlers edit the column and order-by lists in place, test a SQL query or create a new
 * script item. Save checks the form, writes addressable outputs and the serialized XML back to the
 * window context, then saves the three child settings controls. InitializeContext must run before
 * any handler or Save, since they all use curConfig and windowContext.
 */
using obsaLin.ITSMPortal.Console.UI.ROWizard.AdvancedConfig;
using obsaLin.ITSMPortal.Shared;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.FormsInfra;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace Jaldania.ITSMPortal.Console.UI
{
  public partial class ExternalQueryForm : UserControl, IPortalControlConfigurationForm
  {
    /// <summary>
    /// IsPSHData, IsSQLData and IsCSVData share OnPropertyChange, so turning one on records its
    /// query type in curConfig and turns the other two off.
    /// </summary>
    public static readonly DependencyProperty IsPSHDataProperty = DependencyProperty.Register(nameof (IsPSHData), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false, ExternalQueryForm.OnPropertyChange));
    /// <summary>
    /// The script item shown in the picker; Save copies its "$Id$" into PSHScriptId when the query
    /// type is PowerShell.
    /// </summary>
    public static readonly DependencyProperty SelectedInstanceProperty = DependencyProperty.Register(nameof (SelectedInstance), typeof (IDataItem), typeof (ExternalQueryForm), new PropertyMetadata());
    public static readonly DependencyProperty IsSQLDataProperty = DependencyProperty.Register(nameof (IsSQLData), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false, ExternalQueryForm.OnPropertyChange));
    public static readonly DependencyProperty IsCSVDataProperty = DependencyProperty.Register(nameof (IsCSVData), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false, ExternalQueryForm.OnPropertyChange));
    /// <summary>
    /// IsNoUserInput and IsRenderStringsAsHtml live in the extended question's Configuration, not
    /// in curConfig; InitializeContext reads them and Save writes them.
    /// </summary>
    public static readonly DependencyProperty IsNoUserInputProperty = DependencyProperty.Register(nameof (IsNoUserInput), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false));
    public static readonly DependencyProperty IsRenderStringsAsHtmlProperty = DependencyProperty.Register(nameof (IsRenderStringsAsHtml), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false));
    /// <summary>
    /// The selected rows of the column and order-by grids, which the move and remove handlers act
    /// on.
    /// </summary>
    public static readonly DependencyProperty SelectedColumnProperty = DependencyProperty.Register(nameof (SelectedColumn), typeof (obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.GridFieldConfiguration.InsancePickerColumn), typeof (ExternalQueryForm), new PropertyMetadata());
    public static readonly DependencyProperty SelectedOrderByColumnProperty = DependencyProperty.Register(nameof (SelectedOrderByColumn), typeof (ExternalQueryFieldConfiguration.OrderedColumn), typeof (ExternalQueryForm), new PropertyMetadata());
    public static readonly DependencyProperty AutoAddWithOneInstanceProperty = DependencyProperty.Register(nameof (AutoAddWithOneInstance), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) true));
    /// <summary>
    /// Derived in InitializeContext from the question's Optional flag; Save does not write it back.
    /// </summary>
    public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(nameof (IsRequired), typeof (bool), typeof (ExternalQueryForm), new PropertyMetadata((object) false));
    private PortalControlConfigurationFormWindowContext windowContext;
    /// <summary>
    /// The working configuration bound as DataContext; every edit goes into it, and Save serializes
    /// it with ToXml.
    /// </summary>
    private ExternalQueryFieldConfiguration curConfig;
    private ExtendedQuestion curExtendedQuestion;
    /// <summary>
    /// Set by IsValid to the errors of the element whose validation failed; reset to null at the
    /// start of each IsValid call.
    /// </summary>
    private ReadOnlyObservableCollection<ValidationError> errors;

    public bool IsPSHData
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsPSHDataProperty);
      set => this.SetValue(ExternalQueryForm.IsPSHDataProperty, (object) value);
    }

    public IDataItem SelectedInstance
    {
      get => (IDataItem) this.GetValue(ExternalQueryForm.SelectedInstanceProperty);
      set => this.SetValue(ExternalQueryForm.SelectedInstanceProperty, (object) value);
    }

    public bool IsSQLData
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsSQLDataProperty);
      set => this.SetValue(ExternalQueryForm.IsSQLDataProperty, (object) value);
    }

    public bool IsCSVData
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsCSVDataProperty);
      set => this.SetValue(ExternalQueryForm.IsCSVDataProperty, (object) value);
    }

    public bool IsNoUserInput
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsNoUserInputProperty);
      set => this.SetValue(ExternalQueryForm.IsNoUserInputProperty, (object) value);
    }

    public bool IsRenderStringsAsHtml
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsRenderStringsAsHtmlProperty);
      set => this.SetValue(ExternalQueryForm.IsRenderStringsAsHtmlProperty, (object) value);
    }

    /// <summary>
    /// Acts only when a flag becomes true. Take IsSQLData set to true: QueryType becomes SQL, and
    /// IsCSVData and IsPSHData are set to false. Their own callbacks then fall through because
    /// NewValue is false, so the chain stops after one level. curConfig is dereferenced here, so a
    /// flag must not turn true before curConfig is assigned.
    /// </summary>
    private static void OnPropertyChange(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      switch (sender as ExternalQueryForm)
      {
        // The pattern skips senders that are not this form, and values that are false.
        case ExternalQueryForm externalQueryForm when (bool) e.NewValue:
          switch (e.Property.Name)
          {
            case "IsPSHData":
              externalQueryForm.curConfig.QueryType = ExternalQueryFieldConfiguration.QueryTypeEnum.PowerShell;
              externalQueryForm.IsSQLData = false;
              externalQueryForm.IsCSVData = false;
              break;
            case "IsSQLData":
              externalQueryForm.curConfig.QueryType = ExternalQueryFieldConfiguration.QueryTypeEnum.SQL;
              externalQueryForm.IsCSVData = false;
              externalQueryForm.IsPSHData = false;
              break;
            case "IsCSVData":
              externalQueryForm.curConfig.QueryType = ExternalQueryFieldConfiguration.QueryTypeEnum.CSV;
              externalQueryForm.IsSQLData = false;
              externalQueryForm.IsPSHData = false;
              break;
          }
          break;
      }
    }

    public GridFieldConfiguration.InsancePickerColumn SelectedColumn
    {
      get => (GridFieldConfiguration.InsancePickerColumn) this.GetValue(ExternalQueryForm.SelectedColumnProperty);
      set => this.SetValue(ExternalQueryForm.SelectedColumnProperty, (object) value);
    }

    public ExternalQueryFieldConfiguration.OrderedColumn SelectedOrderByColumn
    {
      get => (ExternalQueryFieldConfiguration.OrderedColumn) this.GetValue(ExternalQueryForm.SelectedOrderByColumnProperty);
      set => this.SetValue(ExternalQueryForm.SelectedOrderByColumnProperty, (object) value);
    }

    public bool AutoAddWithOneInstance
    {
      get => (bool) this.GetValue(ExternalQueryForm.AutoAddWithOneInstanceProperty);
      set => this.SetValue(ExternalQueryForm.AutoAddWithOneInstanceProperty, (object) value);
    }

    public bool IsRequired
    {
      get => (bool) this.GetValue(ExternalQueryForm.IsRequiredProperty);
      set => this.SetValue(ExternalQueryForm.IsRequiredProperty, (object) value);
    }

    /// <summary>
    /// One entry per wizard question, the current one included; a ticked IsRefreshData marks that
    /// question as a trigger that refreshes this control's data.
    /// </summary>
    public ObservableCollection<ExternalQueryForm.RefreshOnQuestionModel> RefreshOnChangeList { get; } = new ObservableCollection<ExternalQueryForm.RefreshOnQuestionModel>();

    public ExternalQueryForm() => this.InitializeComponent();

    /// <summary>
    /// Always allows closing; nothing reaches windowContext before Save.
    /// </summary>
    public bool Cancel() => true;

    public void InitializeContext(PortalControlConfigurationFormWindowContext context)
    {
      // Clears the bindings before curConfig is replaced, so the view does not stay bound to the
      // previous configuration object.
      this.DataContext = (object) null;
      this.windowContext = context;
      // Matches the current question by SequenceId; the next line needs a match, since
      // FirstOrDefault gives null otherwise.
      this.curExtendedQuestion = ((IEnumerable<ExtendedQuestion>) (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions).FirstOrDefault<ExtendedQuestion>((Func<ExtendedQuestion, bool>) (q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId));
      this.IsRequired = !this.curExtendedQuestion.BaseQuestion.Optional;
      // Stored settings are used only when the XML element exists and has child nodes; otherwise a
      // default configuration is built.
      if (this.windowContext.ControlConfiguration != null && this.windowContext.ControlConfiguration.Configuration != null && this.windowContext.ControlConfiguration.Configuration.HasChildNodes)
      {
        this.curConfig = new ExternalQueryFieldConfiguration(this.windowContext.ControlConfiguration.Configuration);
        this.DataContext = (object) this.curConfig;
        // Setting a flag to true runs OnPropertyChange, which writes the same QueryType back and
        // clears the other flags.
        switch (this.curConfig.QueryType)
        {
          case ExternalQueryFieldConfiguration.QueryTypeEnum.PowerShell:
            this.IsPSHData = true;
            // Reloads the stored script by its id so the picker shows the script saved earlier.
            this.SelectedInstance = ConsoleContextHelper.Instance.GetInstance(this.curConfig.PSHScriptId);
            break;
          case ExternalQueryFieldConfiguration.QueryTypeEnum.SQL:
            this.IsSQLData = true;
            break;
          case ExternalQueryFieldConfiguration.QueryTypeEnum.CSV:
            this.IsCSVData = true;
            break;
        }
        this.IsNoUserInput = this.curExtendedQuestion.Configuration.GetValue<bool>("IsNoUserInput", false);
        this.IsRenderStringsAsHtml = this.curExtendedQuestion.Configuration.GetValue<bool>("IsRenderStringsAsHtml", false);
      }
      else
      {
        // Without stored XML the form starts as a PowerShell query; setting IsPSHData writes that
        // type into the new configuration.
        this.curConfig = new ExternalQueryFieldConfiguration((XmlElement) null);
        this.DataContext = (object) this.curConfig;
        this.IsPSHData = true;
      }
      // The full list is built and flagged first, and only then added to the bound collection.
      List<ExternalQueryForm.RefreshOnQuestionModel> list = ((IEnumerable<ExtendedQuestion>) (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions).Select<ExtendedQuestion, ExternalQueryForm.RefreshOnQuestionModel>((Func<ExtendedQuestion, ExternalQueryForm.RefreshOnQuestionModel>) (q => new ExternalQueryForm.RefreshOnQuestionModel()
      {
        IsRefreshData = false,
        QuestionId = ((TokenSource) q.BaseQuestion).Id,
        QuestionPrompt = q.BaseQuestion.DisplayName
      })).ToList<ExternalQueryForm.RefreshOnQuestionModel>();
      string refreshOnChangeList = this.curConfig.RefreshOnChangeList;
      if (!string.IsNullOrEmpty(refreshOnChangeList))
      {
        // The stored value holds comma-separated GUID strings. Select is lazy, so each Contains
        // call below splits and parses them again. The "N" form that Save writes (32 hex digits,
        // no hyphens) is accepted by the Guid constructor.
        IEnumerable<Guid> guidList = ((IEnumerable<string>) refreshOnChangeList.Split(',')).Select<string, Guid>((Func<string, Guid>) (id => new Guid(id)));
        foreach (ExternalQueryForm.RefreshOnQuestionModel onQuestionModel in list)
        {
          ExternalQueryForm.RefreshOnQuestionModel refreshOnQModel = onQuestionModel;
          // Each question whose id appears in the stored list is ticked. Stored ids with no
          // matching question get no entry, so the next Save drops them.
          refreshOnQModel.IsRefreshData = guidList.Contains<Guid>(refreshOnQModel.QuestionId);
        }
      }
      foreach (ExternalQueryForm.RefreshOnQuestionModel onQuestionModel in list)
        this.RefreshOnChangeList.Add(onQuestionModel);
      // The child controls share this context; Save chains their own Save calls at its end.
      this.commonSettingsControl.InitializeContext(context);
      this.externalValidationControl.InitializeContext(context);
      this.defaultValueScriptControl.InitializeContext(context);
    }

    /// <summary>
    /// Walks the logical tree recursively. An element that is a FrameworkElement and is not Visible
    /// counts as valid together with its whole subtree, so hidden sections cannot block saving. All
    /// stops at the first child that fails.
    /// </summary>
    private bool IsValid(DependencyObject obj)
    {
      this.errors = (ReadOnlyObservableCollection<ValidationError>) null;
      if (obj is FrameworkElement && (obj as FrameworkElement).Visibility != Visibility.Visible)
        return true;
      bool hasError = Validation.GetHasError(obj);
      if (hasError)
        this.errors = Validation.GetErrors(obj);
      return !hasError && LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All<DependencyObject>(new Func<DependencyObject, bool>(this.IsValid));
    }

    /// <summary>
    /// The checks run before anything is written, so a false return from them leaves windowContext
    /// unchanged. After that the order is: outputs, refresh list, XML, question flags, child
    /// controls.
    /// </summary>
    public bool Save()
    {
      if (!this.IsValid((DependencyObject) this))
      {
        int num = (int) MessageBox.Show("Please check all validation before continue", "Validation failed", MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
      // Rejects a null column list as well as an empty one.
      if (this.curConfig.Columns == null || this.curConfig.Columns?.Count == 0)
      {
        int num = (int) MessageBox.Show("You have to add at least one column", "Columns missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        return false;
      }
      // Each column needs a PropertyName, because it becomes an output name below when
      // multi-select is off.
      foreach (GridFieldConfiguration.InsancePickerColumn column in (Collection<GridFieldConfiguration.InsancePickerColumn>) this.curConfig.Columns)
      {
        if (string.IsNullOrEmpty(column.PropertyName))
        {
          int num = (int) MessageBox.Show("Please set Name for all column", "Wrong configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
          return false;
        }
      }
      // Only the PowerShell type needs a script; SQL and CSV settings are not checked here.
      if (this.curConfig.QueryType == ExternalQueryFieldConfiguration.QueryTypeEnum.PowerShell)
      {
        if (this.SelectedInstance == null)
        {
          int num = (int) MessageBox.Show("Please select PowerShell script", "Script missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
          return false;
        }
        this.curConfig.PSHScriptId = (Guid) this.SelectedInstance["$Id$"];
      }
      // A fresh ControlConfiguration replaces the old one, so earlier outputs and XML are
      // discarded, not merged.
      this.windowContext.ControlConfiguration = new Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering.ControlConfiguration();
      // Multi-select gives a single string output named "JSON". Otherwise there is one output per
      // column: three columns give three outputs, in grid order, each with that column's
      // PropertyName and PropertyType.
      if (this.curConfig.IsMultiSelectAllowed)
      {
        this.windowContext.ControlConfiguration.AddressableOutputs = new AddressableOutputsAddressableOutput[1];
        this.windowContext.ControlConfiguration.AddressableOutputs[0] = new AddressableOutputsAddressableOutput()
        {
          OutputName = "JSON",
          OutputType = "string"
        };
      }
      else
      {
        this.windowContext.ControlConfiguration.AddressableOutputs = new AddressableOutputsAddressableOutput[this.curConfig.Columns.Count];
        for (int index = 0; index < this.curConfig.Columns.Count; ++index)
          this.windowContext.ControlConfiguration.AddressableOutputs[index] = new AddressableOutputsAddressableOutput()
          {
            OutputName = this.curConfig.Columns[index].PropertyName,
            OutputType = this.curConfig.Columns[index].PropertyType
          };
      }
      // Ticked question ids are joined with commas in "N" format; with none ticked the result is
      // an empty string, which InitializeContext reads as no triggers.
      this.curConfig.RefreshOnChangeList = string.Join<string>(",", ((IEnumerable<ExternalQueryForm.RefreshOnQuestionModel>) this.RefreshOnChangeList).Where<ExternalQueryForm.RefreshOnQuestionModel>((Func<ExternalQueryForm.RefreshOnQuestionModel, bool>) (v => v.IsRefreshData)).Select<ExternalQueryForm.RefreshOnQuestionModel, string>((Func<ExternalQueryForm.RefreshOnQuestionModel, string>) (v => v.QuestionId.ToString("N"))).ToArray<string>());
      // The XmlDocument only serves to create the "Details" element; its InnerXml then takes the
      // text from ToXml.
      this.windowContext.ControlConfiguration.Configuration = new XmlDocument().CreateElement("Details");
      this.windowContext.ControlConfiguration.Configuration.InnerXml = this.curConfig.ToXml();
      this.curExtendedQuestion.Configuration.SetValue("IsNoUserInput", (object) this.IsNoUserInput);
      this.curExtendedQuestion.Configuration.SetValue("IsRenderStringsAsHtml", (object) this.IsRenderStringsAsHtml);
      // The && chain short-circuits. If commonSettingsControl.Save returns false, the later
      // controls are not saved, although this form's own settings are already written.
      return this.commonSettingsControl.Save() && this.externalValidationControl.Save() && this.defaultValueScriptControl.Save();
    }

    /// <summary>
    /// Opens the create form for a new external data script item; once that form is submitted, the
    /// new item becomes SelectedInstance.
    /// </summary>
    private async void butAddNewScript_Click(object sender, RoutedEventArgs e)
    {
      NavigationModelNodeBase eventObject;
      NavigationModelNodeTask navigationLinkTask = NavigationTasksHelper.CreateNewInstanceLink(ConsoleContextHelper.Instance.GetClassType(Constants.Class_obsaLin_ITSMPortal_ExternalDataScript));
      IAsyncResult result = GenericCommon.MonitorCreatedForm((object) null, navigationLinkTask, out eventObject, true);
      SdkNavigationModelNodeBase createdLinkNode = FormUtilities.Instance.GetCreatedLinkNode(navigationLinkTask) as SdkNavigationModelNodeBase;
      ((Dictionary<string, object>) ((ObjectNavigationModelNodeBase) createdLinkNode).NodeContext)["ParentNavigationNode"] = (object) FormUtilities.Instance.GetNavigationNode((FrameworkElement) this);
      ((Dictionary<string, object>) ((ObjectNavigationModelNodeBase) createdLinkNode).NodeContext)["IsTemplateMode"] = (object) false;
      // Carries the async result and the created node to the thread-pool callback.
      CallbackData state = new CallbackData(result, (NavigationModelNodeBase) createdLinkNode, (IList<NavigationModelNodeBase>) null, (List<IDataItem>) null);
      // Runs on a thread-pool thread once the wait handle is signalled. EndExecute completes the
      // navigation, then a SubmittedEvent handler is attached to the new form. That handler sets
      // SelectedInstance through the Dispatcher, because the dependency property belongs to the UI
      // thread.
      WaitOrTimerCallback callBack = (WaitOrTimerCallback) ((innerState, timedOut) =>
      {
        CallbackData callbackData = innerState as CallbackData;
        NavigationModel.EndExecute(callbackData.Result);
        IDataItem newItem = FormUtilities.Instance.GetFormDataContext(callbackData.CreatedNode);
        (NavigationModel.FindView((object) null, callbackData.CreatedNode.Location, FindViewCriteria.Primary) as FormView).Form.AddHandler(FormEvents.SubmittedEvent, (Delegate) new EventHandler<FormCommandExecutedEventArgs>((sender2, evnt) => this.Dispatcher.Invoke((Action) (() => this.SelectedInstance = newItem))), true);
      });
      // A timeout of -1 waits with no limit; true runs the callback at most once.
      ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, callBack, (object) state, -1, true);
      // This call does not complete until the create navigation has completed, polling every 100 ms
      // without blocking the UI thread.
      while (result != null && !result.IsCompleted)
        await System.Threading.Tasks.Task.Delay(100);
    }

    /// <summary>
    /// Opens the selected script item in its own form; does nothing when no script is selected.
    /// </summary>
    private void SingleInstancePicker_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (this.SelectedInstance == null)
        return;
      FormUtilities.Instance.PopoutForm(this.SelectedInstance);
    }

    /// <summary>
    /// Needs both a connection string and a query, and returns without a message if either is
    /// empty. TestConnection returns the result's column names. Any exception shows its message in
    /// an error box.
    /// </summary>
    private void butTestSQLConnection_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (string.IsNullOrEmpty(this.curConfig.SQLConnectionString) || string.IsNullOrEmpty(this.curConfig.SQLQuery))
          return;
        List<string> stringList = new SQLReader(this.curConfig).TestConnection();
        // Columns are filled in only when the list is empty: each returned name becomes both
        // property name and display name. An existing list is only checked, never extended.
        if (this.curConfig.Columns.Count == 0)
        {
          foreach (string str in stringList)
            this.curConfig.Columns.Add(new GridFieldConfiguration.InsancePickerColumn()
            {
              PropertyName = str,
              PropertyDisplayName = str
            });
        }
        else
        {
          foreach (GridFieldConfiguration.InsancePickerColumn column in (Collection<GridFieldConfiguration.InsancePickerColumn>) this.curConfig.Columns)
          {
            // List.Contains compares strings with the default case-sensitive comparer, so a
            // configured "name" does not match a returned "Name". Only the first missing column is
            // reported.
            if (!stringList.Contains(column.PropertyName))
            {
              int num = (int) MessageBox.Show(string.Format("Query executed successfully, but columns configuration is wrong. Column {0} not found in the query result", (object) column.PropertyName), "Query executed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              return;
            }
          }
        }
        int num1 = (int) MessageBox.Show("Query executed successfully", "Query executed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      catch (Exception ex)
      {
        int num = (int) MessageBox.Show(ex.Message, "Unable to execute query", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Adds a blank column; Save rejects it until its PropertyName is set.
    /// </summary>
    private void butAddColumn_Click(object sender, RoutedEventArgs e) => this.curConfig.Columns.Add(new GridFieldConfiguration.InsancePickerColumn());

    /// <summary>
    /// Index 0 (already first) and -1 (not in the list) do nothing. At index 2 the column is
    /// removed and reinserted at 1, then selected again, because the remove and insert changed the
    /// bound collection.
    /// </summary>
    private void butUpColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedColumn == null)
        return;
      GridFieldConfiguration.InsancePickerColumn selectedColumn = this.SelectedColumn;
      int num = this.curConfig.Columns.IndexOf(selectedColumn);
      if (num <= 0)
        return;
      this.curConfig.Columns.RemoveAt(num);
      this.curConfig.Columns.Insert(num - 1, selectedColumn);
      this.SelectedColumn = selectedColumn;
    }

    /// <summary>
    /// The last index, Count - 1, does nothing: with three columns only those at indices 0 and 1
    /// move down.
    /// </summary>
    private void butDownColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedColumn == null)
        return;
      GridFieldConfiguration.InsancePickerColumn selectedColumn = this.SelectedColumn;
      int num = this.curConfig.Columns.IndexOf(selectedColumn);
      if (num < 0 || num >= this.curConfig.Columns.Count - 1)
        return;
      this.curConfig.Columns.RemoveAt(num);
      this.curConfig.Columns.Insert(num + 1, selectedColumn);
      this.SelectedColumn = selectedColumn;
    }

    /// <summary>
    /// Removes the selected column; Save later rejects an empty column list.
    /// </summary>
    private void butRemoveColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedColumn == null)
        return;
      this.curConfig.Columns.Remove(this.SelectedColumn);
    }

    /// <summary>
    /// The order-by handlers use the same add, move and remove rules on SQLOrderBy that the column
    /// handlers use on Columns.
    /// </summary>
    private void butOrderByAddColumn_Click(object sender, RoutedEventArgs e) => this.curConfig.SQLOrderBy.Add(new ExternalQueryFieldConfiguration.OrderedColumn());

    private void butOrderByUpColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedOrderByColumn == null)
        return;
      ExternalQueryFieldConfiguration.OrderedColumn selectedOrderByColumn = this.SelectedOrderByColumn;
      int num = this.curConfig.SQLOrderBy.IndexOf(selectedOrderByColumn);
      if (num <= 0)
        return;
      this.curConfig.SQLOrderBy.RemoveAt(num);
      this.curConfig.SQLOrderBy.Insert(num - 1, selectedOrderByColumn);
      this.SelectedOrderByColumn = selectedOrderByColumn;
    }

    private void butOrderByDownColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedOrderByColumn == null)
        return;
      ExternalQueryFieldConfiguration.OrderedColumn selectedOrderByColumn = this.SelectedOrderByColumn;
      int num = this.curConfig.SQLOrderBy.IndexOf(selectedOrderByColumn);
      if (num < 0 || num >= this.curConfig.SQLOrderBy.Count - 1)
        return;
      this.curConfig.SQLOrderBy.RemoveAt(num);
      this.curConfig.SQLOrderBy.Insert(num + 1, selectedOrderByColumn);
      this.SelectedOrderByColumn = selectedOrderByColumn;
    }

    private void butOrderByRemoveColumn_Click(object sender, RoutedEventArgs e)
    {
      if (this.SelectedOrderByColumn == null)
        return;
      this.curConfig.SQLOrderBy.Remove(this.SelectedOrderByColumn);
    }

    /// <summary>
    /// One row in the refresh-trigger list. These are plain auto-properties with no change
    /// notification, so InitializeContext sets IsRefreshData before adding each row.
    /// </summary>
    public class RefreshOnQuestionModel
    {
      public bool IsRefreshData { get; set; }

      public Guid QuestionId { get; set; }

      public string QuestionPrompt { get; set; }
    }
  }
}
