/*
 * Wraps a request-offering Question with editing state for bindings: its page-break and
 * repeating-table mode, the page and table settings, the conditions that depend on another
 * question, a control configuration, and custom relationship targets. Every settable property
 * raises PropertyChanged. QuestionMode, IsPageBreak and IsRepeatingTable are kept in step with
 * each other through their setters. The constructor gets its settings from two sources. It first
 * removes marker tokens from the question's DisplayName and applies them, and it then overrides
 * them with attributes from the matching element of an optional XML extension document. Equality
 * and hashing use the wrapped question's Id only.
 */
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public class ExtendedQuestion : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can raise change
        /// notifications on this object.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set only in the constructor, and no setter is exposed. RefreshMapping re-announces it
        /// when the wrapped question's contents change.
        /// </summary>
        private Question baseQuestion;
        public Question BaseQuestion
        {
            get
            {
                return baseQuestion;
            }
        }

        private QuestionModeEnum questionMode = QuestionModeEnum.RegularQuestion;
        /// <summary>
        /// QuestionMode is one mode value, and IsPageBreak and IsRepeatingTable are two flags that
        /// describe the same state. Setting any one of the three sets the other two through their
        /// setters. The field is assigned before the flag setters run. When those setters call back
        /// into QuestionMode, they see the mode already in place and stop, and the equality guard
        /// prevents endless recursion.
        /// </summary>
        public QuestionModeEnum QuestionMode
        {
            get { return questionMode; }
            set
            {
                if (questionMode != value)
                {
                    questionMode = value;
                    // For example, PageBreakAndRepeatingTable sets both flags, while
                    // RegularQuestion clears both.
                    IsPageBreak = (questionMode == QuestionModeEnum.PageBreaker || questionMode == QuestionModeEnum.PageBreakAndRepeatingTable);
                    IsRepeatingTable = (questionMode == QuestionModeEnum.RepeatingTable || questionMode == QuestionModeEnum.PageBreakAndRepeatingTable);
                    NotifyPropertyChanged("QuestionMode");
                }
            }
        }

        private bool isPageBreak = false;
        public bool IsPageBreak
        {
            get
            {
                return isPageBreak;
            }
            set
            {
                // Turning the flag on or off keeps the repeating-table half of the mode. For
                // example, RepeatingTable with the flag set to true becomes
                // PageBreakAndRepeatingTable, and PageBreakAndRepeatingTable with the flag cleared
                // becomes RepeatingTable. The nested QuestionMode set finds isPageBreak already
                // assigned, so it does not recurse any further.
                if (isPageBreak != value)
                {
                    isPageBreak = value;
                    if (isPageBreak)
                    {
                        if (QuestionMode != QuestionModeEnum.PageBreaker && QuestionMode != QuestionModeEnum.PageBreakAndRepeatingTable)
                        {
                            QuestionMode = (QuestionMode == QuestionModeEnum.RegularQuestion ? QuestionModeEnum.PageBreaker : QuestionModeEnum.PageBreakAndRepeatingTable);
                        }
                    }
                    if (!isPageBreak)
                    {
                        if (QuestionMode != QuestionModeEnum.RegularQuestion && QuestionMode != QuestionModeEnum.RepeatingTable)
                        {
                            QuestionMode = (QuestionMode == QuestionModeEnum.PageBreakAndRepeatingTable ? QuestionModeEnum.RepeatingTable : QuestionModeEnum.RegularQuestion);
                        }
                    }
                    // IsInSubLevel is recomputed only inside the IsPageBreak and IsRepeatingTable
                    // setters. Setting IsInRepeatingTable on its own does not update it.
                    IsInSubLevel = (value || IsInRepeatingTable);
                    NotifyPropertyChanged("IsPageBreak");
                }
            }
        }


        private int pageNmbr = 0;
        public int PageNmbr
        {
            get { return pageNmbr; }
            set
            {
                if (pageNmbr != value)
                {
                    pageNmbr = value;
                    NotifyPropertyChanged("PageNmbr");
                }
            }
        }

        private string pageTitle = "";
        public string PageTitle
        {
            get { return pageTitle; }
            set
            {
                if (pageTitle != value)
                {
                    pageTitle = value;
                    NotifyPropertyChanged("PageTitle");
                }
            }
        }


        private bool isAutoForward = false;
        public bool IsAutoForward
        {
            get
            {
                return isAutoForward;
            }
            set
            {
                if (isAutoForward != value)
                {
                    isAutoForward = value;
                    NotifyPropertyChanged("IsAutoForward");
                }
            }
        }

        private bool isRepeatingTable = false;
        public bool IsRepeatingTable
        {
            get
            {
                return isRepeatingTable;
            }
            set
            {
                // Works like IsPageBreak, but for the repeating-table half of the mode. For
                // example, PageBreaker with the flag set to true becomes
                // PageBreakAndRepeatingTable.
                if (isRepeatingTable != value)
                {
                    isRepeatingTable = value;
                    IsInSubLevel = (value || IsPageBreak);
                    if (isRepeatingTable)
                    {
                        if (QuestionMode != QuestionModeEnum.RepeatingTable && QuestionMode != QuestionModeEnum.PageBreakAndRepeatingTable)
                        {
                            QuestionMode = (QuestionMode == QuestionModeEnum.RegularQuestion ? QuestionModeEnum.RepeatingTable : QuestionModeEnum.PageBreakAndRepeatingTable);
                        }
                    }
                    if (!isRepeatingTable)
                    {
                        if (QuestionMode != QuestionModeEnum.RegularQuestion && QuestionMode != QuestionModeEnum.PageBreaker)
                        {
                            QuestionMode = (QuestionMode == QuestionModeEnum.PageBreakAndRepeatingTable ? QuestionModeEnum.PageBreaker : QuestionModeEnum.RegularQuestion);
                        }
                    }
                    // When a table is switched on, the setter resets the summary flag to true and
                    // makes this question the table's last question. A caller that wants different
                    // values must set them after this property.
                    if (IsRepeatingTable)
                    {
                        RepeatingTableIsUseInSummary = true;
                        RepeatingTableLastQuestion = this;
                    }
                    NotifyPropertyChanged("IsRepeatingTable");
                }
            }
        }
        private bool isInSubLevel = false;
        public bool IsInSubLevel
        {
            get
            {
                return isInSubLevel;
            }
            set
            {
                if (isInSubLevel != value)
                {
                    isInSubLevel = value;
                    NotifyPropertyChanged("IsInSubLevel");
                }
            }
        }
        private bool isInRepeatingTable = false;
        public bool IsInRepeatingTable
        {
            get
            {
                return isInRepeatingTable;
            }
            set
            {
                if (isInRepeatingTable != value)
                {
                    isInRepeatingTable = value;
                    NotifyPropertyChanged("IsInRepeatingTable");
                }
            }
        }


        private string repeatingTableTitle;
        public string RepeatingTableTitle
        {
            get
            {
                return repeatingTableTitle;
            }
            set
            {
                if (repeatingTableTitle != value)
                {
                    repeatingTableTitle = value;
                    NotifyPropertyChanged("RepeatingTableTitle");
                }
            }
        }

        /// <summary>
        /// The minimum and maximum row counts default to 1 and 100. The setters do not check the
        /// values or how they relate to each other.
        /// </summary>
        private int repeatingTableMinAppearance = 1;
        public int RepeatingTableMinAppearance
        {
            get
            {
                return repeatingTableMinAppearance;
            }
            set
            {
                if (repeatingTableMinAppearance != value)
                {
                    repeatingTableMinAppearance = value;
                    NotifyPropertyChanged("RepeatingTableMinAppearance");
                }
            }
        }

        private int repeatingTableMaxAppearance = 100;
        public int RepeatingTableMaxAppearance
        {
            get
            {
                return repeatingTableMaxAppearance;
            }
            set
            {
                if (repeatingTableMaxAppearance != value)
                {
                    repeatingTableMaxAppearance = value;
                    NotifyPropertyChanged("RepeatingTableMaxAppearance");
                }
            }
        }

        /// <summary>
        /// Holds the LastRepeatQuestion number read from the extension XML. Within this class it is
        /// never turned into the RepeatingTableLastQuestion reference.
        /// </summary>
        public int RepeatingTableLastQuestionInt { get; set; }

        private ExtendedQuestion repeatingTableLastQuestion;
        public ExtendedQuestion RepeatingTableLastQuestion
        {
            get
            {
                return repeatingTableLastQuestion;
            }
            set
            {
                if (repeatingTableLastQuestion != value)
                {
                    repeatingTableLastQuestion = value;
                    NotifyPropertyChanged("RepeatingTableLastQuestion");
                }
            }
        }

        private bool repeatingTableIsUseInSummary = true;
        public bool RepeatingTableIsUseInSummary
        {
            get
            {
                return repeatingTableIsUseInSummary;
            }
            set
            {
                if (repeatingTableIsUseInSummary != value)
                {
                    repeatingTableIsUseInSummary = value;
                    NotifyPropertyChanged("RepeatingTableIsUseInSummary");
                }
            }
        }

        private ConditionModeEnum conditionMode;
        public ConditionModeEnum ConditionMode
        {
            get
            {
                return conditionMode;
            }
            set
            {
                if (conditionMode != value)
                {
                    conditionMode = value;
                    NotifyPropertyChanged("ConditionMode");
                }
            }
        }
        private DependOperators dependedOperator;
        public DependOperators DependOperator
        {
            get
            {
                return dependedOperator;
            }
            set
            {
                if (dependedOperator != value)
                {
                    dependedOperator = value;
                    NotifyPropertyChanged("DependOperator");
                }
            }
        }
        private ExtendedQuestion dependedQuestion;
        public ExtendedQuestion DependedQuestion
        {
            get
            {
                return dependedQuestion;
            }
            set
            {
                // When the chosen question's control maps to PortalControlsEnum.Boolean, the
                // expected value is preset to true. For any other control, or for null,
                // DependedValue is left as it was.
                if (dependedQuestion != value)
                {
                    dependedQuestion = value;
                    if(dependedQuestion != null && dependedQuestion.BaseQuestion.GetPortalEnumValue() == PortalControlsEnum.Boolean)
                    {
                        DependedValue = true;
                    }
                    NotifyPropertyChanged("DependedQuestion");
                }
            }
        }
        private object dependedValue;
        public object DependedValue
        {
            get
            {
                return dependedValue;
            }
            set
            {
                // Because the field is of type object, != compares references. Setting a newly
                // boxed value that is equal to the old one, such as true again, still raises the
                // notification.
                if (dependedValue != value)
                {
                    dependedValue = value;
                    NotifyPropertyChanged("DependedValue");
                }
            }
        }

        private bool dependIsUseForPage;
        public bool DependIsUseForPage
        {
            get
            {
                return dependIsUseForPage;
            }
            set
            {
                if (dependIsUseForPage != value)
                {
                    dependIsUseForPage = value;
                    NotifyPropertyChanged("DependIsUseForPage");
                }
            }
        }

        private string dependQueryResultColumn;
        public string DependQueryResultColumn
        {
            get
            {
                return dependQueryResultColumn;
            }
            set
            {
                if (dependQueryResultColumn != value)
                {
                    dependQueryResultColumn = value;
                    NotifyPropertyChanged("DependQueryResultColumn");
                }
            }
        }

        private IDataItem conditionExternalScript;
        public IDataItem ConditionExternalScript
        {
            get
            {
                return conditionExternalScript;
            }
            set
            {
                if (conditionExternalScript != value)
                {
                    conditionExternalScript = value;
                    NotifyPropertyChanged("ConditionExternalScript");
                }
            }
        }

        private ControlConfiguration configuration;
        public ControlConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                if (configuration != value)
                {
                    configuration = value;
                    NotifyPropertyChanged("Configuration");
                }
            }
        }

        private ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>> customRelationshipsTargets = new ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>>();
        public ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>> CustomRelationshipsTargets
        {
            get
            {
                return customRelationshipsTargets;
            }
            // The setter has no equality guard, so it raises the notification on every assignment
            // and accepts null.
            set
            {
                customRelationshipsTargets = value;
                NotifyPropertyChanged("CustomRelationshipsTargets");
            }
        }

        public ExtendedQuestion(Question question, XDocument xQuestionsExtensionDoc)
        {
            baseQuestion = question;
            // Starts from a configuration built without an XML element, so the display-name
            // markers have somewhere to store their values when no extension element exists.
            Configuration = new ControlConfiguration(null);
            // Each marker that is found is applied and then removed from DisplayName, so the text
            // that is finally shown no longer contains it. The markers are handled in this order:
            // expand, no-preload, page break, default value.
            if (!string.IsNullOrEmpty(BaseQuestion.DisplayName))
            {
                if(BaseQuestion.DisplayName.Contains(Constants.Token_ExpandResults))
                {
                    Configuration.SetValue("IsExpandByDefault", true);
                    BaseQuestion.DisplayName = BaseQuestion.DisplayName.Replace(Constants.Token_ExpandResults, "");
                }

                if (BaseQuestion.DisplayName.Contains(Constants.Token_NoPreloadForQuery))
                {
                    Configuration.SetValue("IsDoNotPreload", true);
                    BaseQuestion.DisplayName = BaseQuestion.DisplayName.Replace(Constants.Token_NoPreloadForQuery, "");
                }

                var pageBreakMatch = Constants.Token_PageBreakRegex.Match(BaseQuestion.DisplayName);
                if (pageBreakMatch.Success)
                {
                    // PageTitle takes the regex's Title group. If that group did not take part in
                    // the match, its Value is an empty string, so the title becomes empty.
                    IsPageBreak = true;
                    if(pageBreakMatch.Groups["Title"] != null)
                    {
                        PageTitle = pageBreakMatch.Groups["Title"].Value;
                    }
                    BaseQuestion.DisplayName = BaseQuestion.DisplayName.Replace(pageBreakMatch.Value, "");
                }

                var defaultValueMatch = Constants.Token_DefaultValueRegex.Match(BaseQuestion.DisplayName);
                if (defaultValueMatch.Success)
                {
                    // What the value group holds depends on the control class's Name. The
                    // file-attachment and instance-picker controls store no default. The list
                    // control treats the value as an enumeration Guid. Every other control stores
                    // the raw text.
                    string strGuid = defaultValueMatch.Groups["value"].Value;
                    string controlTypeName = (string)BaseQuestion.ControlObject.ClassItem["Name"];
                    if(controlTypeName == "System.SupportingItem.PortalControl.FileAttachment" ||
                       controlTypeName == "System.SupportingItem.PortalControl.InstancePicker")
                    {

                    }
                    else if(controlTypeName == "System.SupportingItem.PortalControl.List")
                    {
                        if(!string.IsNullOrEmpty(strGuid))
                        {
                            // If the text is not a valid Guid, or if the lookup throws, the
                            // exception is swallowed and no DefaultValue is set. The marker is
                            // still removed from the name below.
                            try
                            {
                                Configuration.SetValue("DefaultValue", Microsoft.EnterpriseManagement.UI.Extensions.Shared.ConsoleContextHelper.Instance.GetEnumeration(new Guid(strGuid)));
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        Configuration.SetValue("DefaultValue", strGuid);
                    }
                    BaseQuestion.DisplayName = BaseQuestion.DisplayName.Replace(defaultValueMatch.Value, "");
                }
            }

            if (xQuestionsExtensionDoc != null)
            {
                // Finds the child of Data/Questions whose Ordinal attribute, compared as a string,
                // equals this question's SequenceId. For example, a SequenceId of 3 matches
                // Ordinal="3", while Ordinal="03" does not match.
                XElement xQuestion = xQuestionsExtensionDoc.Root.Element("Data").Element("Questions").Elements().FirstOrDefault(el => el.Attribute(XName.Get("Ordinal")).Value == question.SequenceId.ToString());
                if (xQuestion != null)
                {
                    // Replaces the configuration built from the display-name markers with a new
                    // one built from this element.
                    Configuration = new ControlConfiguration(xQuestion);

                    if (xQuestion.Attribute(XName.Get("IsPageBreak")) != null)
                    {
                        // bool.Parse and int.Parse accept only well-formed text, so a malformed
                        // attribute value throws out of the constructor. Setting the flag here
                        // also updates QuestionMode through the setter.
                        IsPageBreak = bool.Parse(xQuestion.Attribute(XName.Get("IsPageBreak")).Value);
                        if (xQuestion.Attribute(XName.Get("PageTitle")) != null)
                        {
                            PageTitle = xQuestion.Attribute(XName.Get("PageTitle")).Value;
                        }
                        IsAutoForward = xQuestion.Attribute(XName.Get("IsAutoForward")) != null ? bool.Parse(xQuestion.Attribute(XName.Get("IsAutoForward")).Value) : false;

                    }

                    if (xQuestion.Attribute(XName.Get("IsRepeating")) != null)
                    {
                        IsRepeatingTable = bool.Parse(xQuestion.Attribute(XName.Get("IsRepeating")).Value);
                        // The table title, maximum, minimum and last-question attributes are read
                        // only when IsRepeating parses as true. The field is checked here, and the
                        // setter has just assigned it.
                        if (isRepeatingTable)
                        {
                            if (xQuestion.Attribute(XName.Get("RepeatingTableTitle")) != null)
                            {
                                RepeatingTableTitle = xQuestion.Attribute(XName.Get("RepeatingTableTitle")).Value;
                            }
                            if (xQuestion.Attribute(XName.Get("RepeatingTableMaxAppearance")) != null)
                            {
                                RepeatingTableMaxAppearance = int.Parse(xQuestion.Attribute(XName.Get("RepeatingTableMaxAppearance")).Value);
                            }
                            if (xQuestion.Attribute(XName.Get("RepeatingTableMinAppearance")) != null)
                            {
                                RepeatingTableMinAppearance = int.Parse(xQuestion.Attribute(XName.Get("RepeatingTableMinAppearance")).Value);
                            }
                            if (xQuestion.Attribute(XName.Get("LastRepeatQuestion")) != null)
                            {
                                RepeatingTableLastQuestionInt = int.Parse(xQuestion.Attribute(XName.Get("LastRepeatQuestion")).Value);
                            }
                        }
                    }
                    // Read after IsRepeatingTable, whose setter forces the summary flag to true.
                    // As a result the XML value takes priority, for example
                    // RepeatingTableShowInSummary="false" leaves the flag false.
                    if (xQuestion.Attribute(XName.Get("RepeatingTableShowInSummary")) != null)
                    {
                        RepeatingTableIsUseInSummary = bool.Parse(xQuestion.Attribute(XName.Get("RepeatingTableShowInSummary")).Value);
                    }
                }
            }
            // Sets the mode from the two flags as the last step. Both flag setters already update
            // the mode, so this only confirms the combined value, for example both flags true
            // giving PageBreakAndRepeatingTable.
            if (IsPageBreak && IsRepeatingTable)
            {
                this.QuestionMode = QuestionModeEnum.PageBreakAndRepeatingTable;
            }
            else if (IsPageBreak)
            {
                this.QuestionMode = QuestionModeEnum.PageBreaker;
            }
            else if (IsRepeatingTable)
            {
                this.QuestionMode = QuestionModeEnum.RepeatingTable;
            }
        }

        public override string ToString()
        {
            // Item controls with no template display this text, which is the wrapped question's
            // own ToString.
            return this.BaseQuestion.ToString();
        }

        public void RefreshMapping()
        {
            // Raises a change for BaseQuestion without replacing the reference, so bindings read
            // the wrapped question again after its contents have been edited.
            NotifyPropertyChanged("BaseQuestion");
        }

        public override bool Equals(object obj)
        {
            ExtendedQuestion objQuestion = obj as ExtendedQuestion;
            if (objQuestion == null)
            {
                return false;
            }
            // Two wrappers of the same question compare equal even if their wizard settings
            // differ. GetHashCode uses the same Id, so hashed collections stay consistent with
            // this equality.
            return this.BaseQuestion.Id == objQuestion.BaseQuestion.Id;
        }

        public override int GetHashCode()
        {
            return this.BaseQuestion.Id.GetHashCode();
        }
    }
}
