using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using obsaLin.ITSMPortal.Helpers;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// The configuration for an integer Field
    /// </summary>
    public class IntFieldConfiguration : ROConfiguration
    {
        public IntFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public IntFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }
        /// <summary>
        /// Inits the specified configuration to include minimum and maximum
        /// </summary>
        /// <param name="xConfigDetails">The configuration details</param>
        protected override void Init(XElement xConfigDetails)
        {
            // LimitIntegerRange defaults to false when the element is missing. A present value
            // must parse with bool.Parse, so "true" or "False" work but "1" or "yes" throw a
            // FormatException.
            LimitIntegerRange = xConfigDetails.Element("LimitIntegerRange") != null ? bool.Parse(xConfigDetails.Element("LimitIntegerRange").Value) : false;
            // Missing MinimumValue or MaximumValue elements become 0. This means an absent bound
            // cannot be told apart from an explicit 0, and the two values are never checked
            // against each other.
            MinimumValue = xConfigDetails.Element("MinimumValue") == null ? 0 : int.Parse(xConfigDetails.Element("MinimumValue").Value);
            MaximumValue = xConfigDetails.Element("MaximumValue") == null ? 0 : int.Parse(xConfigDetails.Element("MaximumValue").Value);
        }
        /// <summary>
        /// Gets or sets a value indicating whether the integer range must be limited.
        /// </summary>
        /// <value><c>true</c> if [limit integer range]; otherwise, <c>false</c>.</value>
        public bool LimitIntegerRange { get; set; }
        /// <summary>
        /// Gets or sets the minimum value of the question.
        /// </summary>
        /// <value>The minimum value.</value>
        public int MinimumValue { get; set; }
        /// <summary>
        /// Gets or sets the maximum value of the question.
        /// </summary>
        /// <value>The maximum value.</value>
        public int MaximumValue { get; set; }
    }

    /// <summary>
    /// The configuration for an Inner List Field
    /// </summary>
    public class InnerListFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Keys are display names and values hold the IsDefault flag. The dictionary is filled only
        /// by Init, so ListValues stays empty when no Details element carries ListValue children.
        /// </summary>
        private Dictionary<string, bool> listConfig = new Dictionary<string, bool>();
        public InnerListFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public InnerListFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }
        /// <summary>
        /// Inits the specified inner list configuration.
        /// </summary>
        /// <param name="xConfigDetails">The x configuration details.</param>
        /// <exception cref="System.ArgumentException">The simple list configuration contains duplicate value ' + dispName + ', please re-configure the request offering</exception>
        protected override void Init(XElement xConfigDetails)
        {
            foreach (XElement element in xConfigDetails.Elements("ListValue"))
            {
                // ListValue entries with a missing or empty DisplayName are skipped silently
                // instead of raising an error.
                if (element.Attribute("DisplayName") != null && !string.IsNullOrEmpty(element.Attribute("DisplayName").Value))
                {
                    // A missing or empty IsDefault counts as false. Any other text must be a valid
                    // bool literal, otherwise bool.Parse throws.
                    var isDefault = element.Attribute("IsDefault") != null && !string.IsNullOrEmpty(element.Attribute("IsDefault").Value) ? bool.Parse(element.Attribute("IsDefault").Value) : false;
                    // Display names are compared with the dictionary's default ordinal,
                    // case-sensitive comparer. "Yes" and "yes" therefore count as two separate
                    // entries.
                    if (listConfig.ContainsKey(element.Attribute("DisplayName").Value))
                    {
                        // A repeated display name stops parsing of the whole question. Entries
                        // read before the duplicate stay in the dictionary, but the question's
                        // constructor fails.
                        throw new ArgumentException("The simple list configuration contains duplicate value '" + element.Attribute("DisplayName").Value + "', please re-configure the request offering");
                    }
                    else
                    {
                        listConfig.Add(element.Attribute("DisplayName").Value, isDefault);
                    }
                }
            }
        }

        public Dictionary<string, bool> ListValues
        {
            get { return listConfig; }
        }
    }
    /// <summary>
    /// The configuration for an attachment (file) column
    /// </summary>
    public class AttachmentFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Gets or sets the allowable size of the maximum file.
        /// </summary>
        /// <value>The size of the maximum file.</value>
        public int MaximumFileSizeInKB { get; set; } = 2048;

        public AttachmentFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public AttachmentFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }
        /// <summary>
        /// Inits the specified configuration to include the maximum file size
        /// </summary>
        /// <param name="xConfigDetails">The configuration details</param>
        protected override void Init(XElement xConfigDetails)
        {
            // The owning question passes a null element when the offering has no Configuration
            // section. In that case the property initialiser's 2048 stays in place.
            if (xConfigDetails != null)
            {
                // A missing MaximumFileSizeInKB keeps the 2048 KB default. A present value must be
                // an integer, otherwise int.Parse throws.
                MaximumFileSizeInKB = xConfigDetails.Element("MaximumFileSizeInKB") == null ? 2048 : int.Parse(xConfigDetails.Element("MaximumFileSizeInKB").Value);
            }
        }
        /// <summary>
        /// Gets or sets the maximum attachment count.
        /// </summary>
        /// <value>The maximum attachment count.</value>
        public int MaxAttachmentCount { get; set; }
        /// <summary>
        /// Gets or sets the allowed extensions list.
        /// </summary>
        /// <value>The allowed extensions list.</value>
        public string AllowedExtensionsList { get; set; }

        /// <summary>
        /// Convert the attachment parameters to JSON for inclusion in the web page
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToJson()
        {
            // Doubled braces emit literal braces around the object. Semicolons and commas both
            // separate extensions, and each one is lower-cased and single-quoted. Example:
            // "PDF;docx" gives allowedExtensionsList: ['pdf','docx']. Whitespace around an entry
            // is kept, and an empty string gives [].
            return string.Format("{{maximumFileSizeInKB : {0}, maxAttachmentCount: {1}, allowedExtensionsList: [{2}]}}",
                            this.MaximumFileSizeInKB, this.MaxAttachmentCount,
                            string.IsNullOrEmpty(this.AllowedExtensionsList) ? "" : string.Join(",", this.AllowedExtensionsList.Replace(";", ",").Split(new[] { ',' }).Select(st => "'" + st.ToLower() + "'").ToArray()));
        }
    }

    /// <summary>
    /// The configuration for an configurable list MP Field
    /// </summary>
    public class MPListFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Gets or sets the enum id, if this is a List question
        /// </summary>
        /// <value>The enum id.</value>
        public Guid EnumId { get; set; }
        /// <summary>
        /// Gets or sets the selection mode of the List Question.
        /// </summary>
        /// <value>The selection mode.</value>
        public MPListSelectionModeEnum SelectionMode { get; set; }

        /// <summary>
        /// The XElement here is the whole question source, not a Details element. InitMPField reads
        /// ControlConfiguration from it directly.
        /// </summary>
        public MPListFieldConfiguration(XElement xColumnDetails, ROQuestion curQuestion, ManagementPackClass objTargetClass)
            : base(xColumnDetails)
        {
            InitMPField(xColumnDetails, curQuestion, objTargetClass);
        }

        public MPListFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        private void InitMPField(XElement xCurSource, ROQuestion curQuestion, ManagementPackClass objTargetClass)
        {
            using (Tracer tracer = new Tracer())
            {
                // Any is the starting mode. AddExtendedConfig may replace it later.
                SelectionMode = MPListSelectionModeEnum.Any;
                // When there is no AddressableOutput, EnumId stays Guid.Empty and nothing is
                // logged. Only the first AddressableOutput element is used.
                if (xCurSource.Element("ControlConfiguration").Element("AddressableOutputs") != null && xCurSource.Element("ControlConfiguration").Element("AddressableOutputs").Element("AddressableOutput") != null)
                {
                    XElement xTarget = xCurSource.Element("ControlConfiguration").Element("AddressableOutputs").Element("AddressableOutput");
                    // If OutputTypeMetadata is present, it must be a valid Guid string, otherwise
                    // new Guid throws.
                    if (xTarget.Attribute("OutputTypeMetadata") != null) EnumId = new Guid(xTarget.Attribute("OutputTypeMetadata").Value);
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "The OutputTypeMetadata is empty. Trying to get enum by property name (Target)");
                        if (curQuestion.Targets.Count > 0)
                        {
                            // Only the first target path is used to look up the enum property on
                            // the target class.
                            String curTarget = curQuestion.Targets[0].Key;
                            // The indexer must find a property with this name. Its result is used
                            // with no null check.
                            var targetProperty = objTargetClass[curTarget];
                            if (targetProperty.Type == ManagementPackEntityPropertyTypes.@enum)
                            {
                                EnumId = targetProperty.EnumType.Id;
                            }
                            else
                            {
                                // For a non-enum property the error is logged and EnumId stays
                                // Guid.Empty, so the question is still built.
                                tracer.WriteTrace(LogTraceLevel.Error, "The property {0} of class {1} is not the enum. Type: {2}", curTarget, objTargetClass.Name, targetProperty.Type);
                            }
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Error, "Target count is 0, but it's required for Enum in case if OutputTypeMetadata is null");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds the extended configuration.
        /// </summary>
        /// <param name="xConfigDetails">The x configuration details.</param>
        internal void AddExtendedConfig(XElement xConfigDetails)
        {
            if (xConfigDetails == null)
                return;

            // ChildEnumId, when present, replaces whatever EnumId came from the outputs or the
            // target property.
            if (xConfigDetails.Element("ChildEnumId") != null)
                EnumId = new Guid(xConfigDetails.Element("ChildEnumId").Value);
            // Enum.Parse is case-sensitive here, so the text must match a member name exactly or
            // the call throws.
            if (xConfigDetails.Element("SelectionMode") != null)
                SelectionMode = (MPListSelectionModeEnum)Enum.Parse(typeof(MPListSelectionModeEnum), xConfigDetails.Element("SelectionMode").Value);
        }
    }


    /// <summary>
    /// The configuration for a True/False Field
    /// </summary>
    public class BooleanFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Gets or sets whether the control should be rendered as a checkbox.
        /// </summary>
        /// <value>Is control should be rendered as checkbox</value>
        public bool IsRenderAsCheckbox { get; set; }

        public BooleanFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// A null config is ignored, so IsRenderAsCheckbox stays false unless the element says
        /// otherwise.
        /// </summary>
        internal void AddExtendedConfig(XElement xConfigDetails)
        {
            if (xConfigDetails == null)
                return;

            if (xConfigDetails.Element("IsRenderAsCheckbox") != null)
                IsRenderAsCheckbox = bool.Parse(xConfigDetails.Element("IsRenderAsCheckbox").Value);
        }
    }

    /// <summary>
    /// The query result data stored in a session object
    /// </summary>
    public class DataForQueryResult
    {
        public List<GridFieldConfiguration.InsancePickerColumn> Columns
        {
            get { return columns; }
        }

        public List<EMObject> ObjectList
        {
            get { return objectList; }
        }

        public bool IsMultiSelectAllowed
        {
            // The getter goes through InsancePickerQuestionConfig. The constructor already
            // dereferences that config, so the object only exists when the question carries an
            // instance picker configuration.
            get { return InsancePickerQuestionConfig.IsMultiSelectAllowed; }
        }

        public int[] DependentFrom
        {
            get
            {
                // The ordinals come out in dictionary enumeration order, not sorted.
                return Question.DependentOn.Keys.ToArray();
            }
        }

        public bool IsDependentFromOther
        {
            get
            {
                return Question.DependentFromOther;
            }
        }

        public string InputType
        {
            get
            {
                // A single-select picker renders radio inputs and a multi-select picker renders
                // checkboxes.
                if (!IsMultiSelectAllowed)
                    return "radio";
                else
                    return "checkbox";
            }
        }

        public int TotalObjectCount { get; set; }

        public int LastReadIndex { get; set; }

        public Microsoft.EnterpriseManagement.Common.IObjectProjectionReader<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject> EMOPReader { get; set; }
        public Microsoft.EnterpriseManagement.Common.IObjectReader<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject> EMOReader { get; set; }

        private List<GridFieldConfiguration.InsancePickerColumn> columns = new List<GridFieldConfiguration.InsancePickerColumn>();

        public InsancePickerFieldConfiguration InsancePickerQuestionConfig { get; private set; }

        public ROQuestion Question { get; private set; }

        private List<EMObject> objectList = new List<EMObject>();

        public DataForQueryResult(ROQuestion question)
        {
            this.Question = question;

            // The cast via "as" yields null for any other configuration type. The next line then
            // throws a NullReferenceException, so this type needs an instance picker question.
            this.InsancePickerQuestionConfig = question.Configuration as InsancePickerFieldConfiguration;
            // The column entries are copied into this object's own list, so adding or removing
            // columns here leaves the configuration's list unchanged.
            Columns.AddRange(InsancePickerQuestionConfig.Columns);
        }
    }

    /// <summary>
    /// The answer to a question
    /// </summary>
    public class AnswerInfo
    {
        public Guid questionId { get; set; }
        public string questionOrdinal { get; set; }
        /// <summary>
        /// Key-Value pairs of question value name and value
        /// </summary>
        public Dictionary<String, String>[] answers { get; set; }
    }
    /// <summary>
    /// A key/value pair
    /// </summary>
    [Serializable]
    public class Pair
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="Pair" /> class.
        /// </summary>
        public Pair(string name, string value)
        {
            // Name is required because Equals and GetHashCode dereference it. Value may be null.
            if (name == null) throw new ArgumentNullException("name");
            Name = name;
            Value = value;
        }
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns><c>true</c> if the objects are equal, <c>false</c> otherwise.</returns>
        public override bool Equals(object obj)
        {
            Pair pair = obj as Pair;
            // A pair with a null Value is never equal to anything, not even itself. That breaks
            // reflexivity, so a null-valued Pair cannot be found again by equality in a HashSet or
            // by dictionary lookup.
            return pair != null &&
                   pair.Name != null &&
                   pair.Value != null &&
                   Value != null &&
                   Name.Equals(pair.Name) &&
                   Value.Equals(pair.Value);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current <see cref="T:System.Object" />.</returns>
        public override int GetHashCode()
        {
            // A null Value hashes on the name alone. This stays consistent with Equals, since such
            // pairs never compare equal.
            if (Value == null)
                return Name.GetHashCode();

            return Name.GetHashCode() ^ Value.GetHashCode();
        }
    }
    /// <summary>
    /// Holds the maximum allowed number and size of attachments
    /// </summary>
    public class AttachmentSettings
    {
        /// <summary>
        /// Gets or sets the max allowed size for an attachment.
        /// </summary>
        /// <value>The max attachment size.</value>
        public int MaxAttachmentSizeKB { get; set; }
        /// <summary>
        /// Gets or sets the maximum allowed number of attachments.
        /// </summary>
        /// <value>The maximum attachment count.</value>
        public int MaxAttachmentCount { get; set; }
    }

    /// <summary>
    /// A RO Element with condition rules
    /// </summary>
    public abstract class ConditionElement
    {
        /// <summary>
        /// Gets or sets the mode of the condition (default or skip)
        /// </summary>
        /// <value>The mode of the condition.</value>
        public ConditionModeEnum ConditionMode { get; set; }

        /// <summary>
        /// Gets or sets the condition depended question guid.
        /// </summary>
        /// <value>The condition depended question.</value>
        public Guid ConditionDependedQuestion { get; set; }
        /// <summary>
        /// Gets or sets the condition operator.
        /// </summary>
        /// <value>The condition operator.</value>
        public DependOperators ConditionOperator { get; set; }
        /// <summary>
        /// Gets or sets the condition value. 
        /// </summary>
        /// <value>The condition value.</value>
        public object ConditionValue { get; set; }
        /// <summary>
        /// Gets or sets the name of the column for the external query condition
        /// </summary>
        /// <value>The name of the condition query result column.</value>
        public string ConditionQueryResultColumn { get; set; }
        /// <summary>
        /// Gets or sets the guid of the id of the custom script to run for the condition
        /// </summary>
        /// <value>The custom script id.</value>
        public Guid ConditionExternalScriptId { get; set; }
    }

    /// <summary>
    /// A Portal Page
    /// </summary>
    public class ROPage : ConditionElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ROPage"/> class.
        /// </summary>
        /// <param name="pageNmbr">The page nmbr.</param>
        /// <param name="question">The question.</param>
        /// <param name="defaultPageTitle">The default page title.</param>
        /// <param name="attachmentSettings">The attachment settings.</param>
        public ROPage(int pageNmbr, ROQuestion question, string defaultPageTitle, AttachmentSettings attachmentSettings)
        {
            this.PageNmbr = pageNmbr;
            this.defaultPageTitle = defaultPageTitle;
            // With no question the page is neither auto-forward nor titled, and Title stays "".
            if (question != null)
            {
                this.IsAutoForward = question.IsPageAutoForward;
                this.title = question.PageTitle;
            }

            this.AttachmentSettings = attachmentSettings;
        }

        /// <summary>
        /// Gets or sets the page NMBR.
        /// </summary>
        /// <value>The page NMBR.</value>
        public int PageNmbr { get; set; }

        private string defaultPageTitle;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is auto forward.
        /// </summary>
        /// <value><c>true</c> if this instance is auto forward; otherwise, <c>false</c>.</value>
        public bool IsAutoForward { get; set; }

        /// <summary>
        /// Gets or sets the attachment settings.
        /// </summary>
        /// <value>The attachment settings.</value>
        public AttachmentSettings AttachmentSettings { get; private set; }

        private string title = "";

        /// <summary>
        /// Gets or sets the title of the page
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// The title to display on the page
        /// </summary>
        /// <value>The displa name.</value>
        public string DisplaName
        {
            get
            {
                string dispName = "";
                // defaultPageTitle is a composite format string that gets the page number as {0}.
                // Example: "Page {0}" on page 2 with Title "Contact" gives "Page 2: Contact". A
                // format string with other placeholders throws a FormatException.
                if (!string.IsNullOrEmpty(defaultPageTitle)) dispName = string.Format(defaultPageTitle, PageNmbr);
                if (!string.IsNullOrEmpty(dispName) && !string.IsNullOrEmpty(Title)) dispName += ": " + Title;
                else if (!string.IsNullOrEmpty(Title)) dispName = Title;

                return dispName;
            }
        }

        private List<ROQuestion> questions = new List<ROQuestion>();

        /// <summary>
        /// Gets the questions associated with the page.
        /// </summary>
        /// <value>The questions.</value>
        public List<ROQuestion> Questions
        {
            get { return questions; }
        }

        /// <summary>
        /// Gets the page title from the token value.
        /// </summary>
        /// <param name="tokenValue">The token value.</param>
        /// <param name="defaultPageTitle">The default page title.</param>
        /// <returns>System.String.</returns>
        public static string GetTitle(string tokenValue, string defaultPageTitle)
        {
            string title = defaultPageTitle;
            Match match = Constants.Token_PageBreakTitleRegex.Match(tokenValue);
            // A matched title is appended straight onto the default title with no separator. Only
            // a pattern with exactly one capture group adds anything.
            if (match.Success && match.Groups.Count == 2)
                title += match.Groups[1].Value;
            return title;
        }

        /// <summary>
        /// Sets the page data.
        /// </summary>
        /// <param name="question">The question.</param>
        /// <param name="defaultPageTitle">The default page title.</param>
        public static void SetPageData(ROQuestion question, string defaultPageTitle)
        {
            // Only the first page-break token in the prompt is detected and removed.
            Match match = Constants.Token_PageBreakRegex.Match(question.Prompt);
            if (match.Success)
            {
                question.IsPageBreak = true;
                // PageTitle is set here, but for the page itself the title comes from ROPage's
                // constructor. So this must run before that ROPage is built.
                question.PageTitle = GetTitle(match.Value, defaultPageTitle);

                // Replace removes every occurrence of the matched text, not just the first one.
                question.Prompt = question.Prompt.Replace(match.Value, "");
            }
        }
    }

    /// <summary>
    /// The RO Question
    /// </summary>
    public class ROQuestion : ConditionElement
    {
        /// <summary>
        /// Gets the form id.
        /// </summary>
        /// <value>The form id.</value>
        public string FormId
        {
            // The "N" format gives 32 hex digits with no hyphens, which keeps the id usable as an
            // HTML form field name.
            get { return "f_" + Id.ToString("N"); }
        }
        /// <summary>
        /// Gets or sets the unique Id of the question.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }
        /// <summary>
        /// Gets or sets the Id of the parent RO
        /// </summary>
        /// <value>The paret RO id.</value>
        public Guid ParetROId { get; set; }
        /// <summary>
        /// Gets or sets the ordinal of the question.
        /// </summary>
        /// <value>The ordinal.</value>
        public int Ordinal { get; set; }
        /// <summary>
        /// Gets or sets whether the question is a read-only display at summary time.
        /// </summary>
        /// <value><c>true</c> if [display only]; otherwise, <c>false</c>.</value>
        public bool DisplayOnly { get; set; }
        /// <summary>
        /// Gets or sets whether the question is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional { get; set; }
        /// <summary>
        /// Gets or sets the type of the control.
        /// </summary>
        /// <value>The type of the control.</value>
        public string ControlType { get; set; }
        /// <summary>
        /// Gets an enum control type from the validated ControlType attribute
        /// </summary>
        /// <value>The type of the control type enum.</value>
        public ROControlType ControlTypeEnum
        {
            get
            {
                // The string match is exact and case-sensitive. Any other control type maps to
                // Unknown and gets a general configuration only when Details exist.
                switch (ControlType)
                {
                    case "System.SupportingItem.PortalControl.InstancePicker": return ROControlType.InsancePickerField;
                    case "System.SupportingItem.PortalControl.DateTime": return ROControlType.DateField;
                    case "System.SupportingItem.PortalControl.String": return ROControlType.StringField;
                    case "System.SupportingItem.PortalControl.Double": return ROControlType.DoubleField;
                    case "System.SupportingItem.PortalControl.Integer": return ROControlType.IntField;
                    case "System.SupportingItem.PortalControl.InlineList": return ROControlType.InnerListField;
                    case "System.SupportingItem.PortalControl.FileAttachment": return ROControlType.AttachmentField;
                    case "System.SupportingItem.PortalControl.List": return ROControlType.MPListField;
                    case "System.SupportingItem.PortalControl.Boolean": return ROControlType.TrueFalseField;
                    case "obsaLin.ITSMPortal.PortalControl.ExternalQuery": return ROControlType.ExternalQuery;
                    default: return ROControlType.Unknown;
                }
            }
        }

        private string prompt = "";

        /// <summary>
        /// Gets or sets the question prompt.
        /// </summary>
        /// <value>The the question prompt.</value>
        public string Prompt
        {
            get { return prompt; }
            set
            {
                // Setting the prompt also pulls out a default-value token. The DefaultValue setter
                // then converts it using ControlTypeEnum, so ControlType must be set before
                // Prompt, as the constructor does.
                prompt = value;
                Match match = Constants.Token_DefaultValueRegex.Match(prompt);
                if (match.Success)
                {
                    DefaultValue = match.Groups[1].Value;
                    // The token is removed from the displayed prompt, and only the first match is
                    // honoured.
                    prompt = prompt.Replace(match.Value, "");
                }
            }
        }
        /// <summary>
        /// Gets or sets whether the question is a page break question.
        /// </summary>
        /// <value><c>true</c> if [is page break]; otherwise, <c>false</c>.</value>
        public bool IsPageBreak { get; set; }
        /// <summary>
        /// Gets or sets the title of the page.
        /// </summary>
        /// <value>The title of the page.</value>
        public string PageTitle { get; set; }
        /// <summary>
        /// Gets or sets whether the is the last question on the page and will be automatically forwarded to the next page upon completion
        /// </summary>
        /// <value><c>true</c> if [is page automatic forward]; otherwise, <c>false</c>.</value>
        public bool IsPageAutoForward { get; set; }
        /// <summary>
        /// Gets or sets the page where the question is positioned
        /// </summary>
        /// <value>The page NMBR.</value>
        public int PageNmbr { get; set; }
        /// <summary>
        /// Gets or sets whether the user is not required to input anything.
        /// </summary>
        /// <value><c>true</c> if [user has no input]; otherwise, <c>false</c>.</value>
        public bool IsNoUserInput { get; set; }

        private object defaultValue;

        public object DefaultValue
        {
            get { return defaultValue; }
            set
            {
                // String inputs are converted to the control's native type. If a conversion fails,
                // the previous default is kept unchanged rather than cleared.
                switch (ControlTypeEnum)
                {
                    // For string fields a non-string value throws an InvalidCastException.
                    case ROControlType.StringField: defaultValue = (string)value; break;
                    case ROControlType.DoubleField:
                        if (value is string)
                        {
                            double dVal = 0;
                            // Both '.' and ',' are swapped for the current culture's currency
                            // decimal separator before parsing. Under a ',' culture "1.5" becomes
                            // "1,5" and parses as 1.5. A value with both a thousands and a decimal
                            // separator, such as "1,234.5", gets two decimal separators and fails
                            // to parse.
                            if (double.TryParse(((string)value).Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator), out dVal))
                            {
                                defaultValue = dVal;
                            }
                        }
                        else defaultValue = value;
                        break;
                    case ROControlType.IntField:
                        if (value is string)
                        {
                            int iVal = 0;
                            // int.TryParse uses the current culture, so "3.0" or "1,000" are
                            // rejected.
                            if (int.TryParse((string)value, out iVal))
                            {
                                defaultValue = iVal;
                            }
                        }
                        else defaultValue = value;
                        break;
                    case ROControlType.TrueFalseField:
                        if (value is string)
                        {
                            bool bVal = false;
                            // Lower-casing is not needed for bool.TryParse, which already ignores
                            // case. Text such as "yes" or "1" is rejected.
                            if (bool.TryParse(((string)value).ToLower(), out bVal))
                            {
                                defaultValue = bVal;
                            }
                        }
                        else defaultValue = value;
                        break;
                    default:
                        defaultValue = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Keys are the ordinals of the questions this one depends on. Several outputs from the
        /// same ordinal are joined with '|'.
        /// </summary>
        private Dictionary<int, string> dependentOn = new Dictionary<int, string>();

        /// <summary>
        /// Gets the dependent on dictionary.
        /// The key is the ordinal of the question we want to 
        /// The value is the output name of the question (only꞉required for instance picker)
        /// </summary>
        /// <value>The dependent on.</value>
        public Dictionary<int, string> DependentOn
        {
            get { return dependentOn; }
        }

        private Dictionary<string, string> addressableOutputs = new Dictionary<string, string>();

        /// <summary>
        /// Determines the type of the question result
        /// The key is the name of the output by which we want to reference the output
        /// The value is the actual output type
        /// </summary>
        /// <value>The addressable outputs.</value>
        public Dictionary<string, string> AddressableOutputs
        {
            get
            {
                return addressableOutputs;
            }
        }

        private List<KeyValuePair<string, string>> targets = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Determines what field(s) we want to target with the answer to this question.
        /// The key is the full path to the target.
        /// The value is the relationship id if present, otherwise the name of the output.
        /// </summary>
        /// <value>The targets.</value>
        public List<KeyValuePair<string, string>> Targets
        {
            get { return targets; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether dependent from other.
        /// </summary>
        /// <remarks>
        /// This is relevant when a question is dependent on other questions before it.
        /// In this case we can render the question there as initially hidden (we cannot determine at page render time whether the question will be shown or not)
        /// </remarks>
        /// <value><c>true</c> if [dependent from other]; otherwise, <c>false</c>.</value>
        public bool DependentFromOther { get; set; }

        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>The configuration.</value>
        public object Configuration { get; set; }

        /// <summary>
        /// Gets or sets whether this question should be used when redirecting a user to a new page.
        /// </summary>
        /// <value><c>true</c> if [condition is use for page]; otherwise, <c>false</c>.</value>
        public bool ConditionIsUseForPage { get; set; }
        public bool IsRepeatingTable { get; set; }
        public bool IsInsideRepeatingTable { get; set; }
        public int RepeatingTableId { get; set; }
        public string RepeatingTableIdString
        {
            get
            {
                if (!IsInsideRepeatingTable) return "";
                return RepeatingTableId.ToString();
            }
        }
        public string RepeatingTableTitle { get; set; }
        public int RepeatingTableLastQuestion { get; set; }
        public int RepeatingTableFirstQuestion { get; set; }
        public int RepeatingTableMaxAppearance { get; set; }
        public int RepeatingTableMinAppearance { get; set; }
        public bool RepeatingTableShowInSummary { get; set; }
        /// <summary>
        /// Gets or sets the external validation script id.
        /// </summary>
        /// <value>The external validation script id.</value>
        public Guid? ExternalValidationScriptId { get; set; }
        public Guid? DefaultValueScriptId { get; set; }
        public string DefaultValueScriptUpdateOn { get; set; }
        public string ExternalValidationMessage { get; set; }
        public bool ShowValueForDisplayOnly { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ROQuestion"/> class.
        /// </summary>
        /// <param name="xCurSource">The x current source.</param>
        /// <param name="targetClass">The target class.</param>
        public ROQuestion(XElement xCurSource, ManagementPackClass targetClass)
        {
            // The attributes ControlType, Id, Optional, ReadOnly and Ordinal are required. A
            // missing attribute throws a NullReferenceException, and a bad value throws a format
            // exception.
            this.ControlType = xCurSource.Attribute("ControlType").Value;
            this.Id = new Guid(xCurSource.Attribute("Id").Value);
            this.Optional = bool.Parse(xCurSource.Attribute("Optional").Value);
            this.DisplayOnly = bool.Parse(xCurSource.Attribute("ReadOnly").Value);
            // A read-only question is always treated as optional, so it can never block
            // submission.
            if (this.DisplayOnly) this.Optional = true;
            this.Ordinal = int.Parse(xCurSource.Attribute("Ordinal").Value);
            // Prompt is assigned after ControlType so that a default-value token in the prompt is
            // typed correctly.
            if (xCurSource.Attribute("Prompt") != null) this.Prompt = xCurSource.Attribute("Prompt").Value;

            if (xCurSource.Element("Targets") != null)
            {
                foreach (XElement xTarget in xCurSource.Element("Targets").Elements("Target"))
                {
                    // A target without a Path is skipped.
                    if (xTarget.Attribute("Path") != null)
                    {
                        // A target without RelationshipId must carry OutputName, otherwise reading
                        // its value throws.
                        if (xTarget.Attribute("RelationshipId") == null)
                        {
                            Targets.Add(new KeyValuePair<string, string>(xTarget.Attribute("Path").Value, xTarget.Attribute("OutputName").Value));
                        }
                        else
                        {
                            Targets.Add(new KeyValuePair<string, string>(xTarget.Attribute("Path").Value, xTarget.Attribute("RelationshipId").Value));
                        }
                        
                    }
                }
            }

            if (xCurSource.Element("ControlConfiguration") != null)
            {
                if (xCurSource.Element("ControlConfiguration").Element("Dependencies") != null)
                {
                    foreach (var d in xCurSource.Element("ControlConfiguration").Element("Dependencies").Elements("DependentOn"))
                    {
                        var ord = int.Parse(d.Attribute("Ordinal").Value);
                        if (!DependentOn.Keys.Contains(ord))
                        {
                            DependentOn.Add(ord, d.Attribute("OutputName").Value);
                        }
                        else
                        {
                            // A repeated ordinal appends its output name. Example: ordinal 3 with
                            // outputs A and B gives "A|B".
                            DependentOn[ord] = DependentOn[ord] + "|" + d.Attribute("OutputName").Value;
                        }
                        // Only a positive ordinal marks the question as depending on another
                        // question. Ordinal 0 does not.
                        if (ord > 0) DependentFromOther = true;
                    }
                }


                if (xCurSource.Element("ControlConfiguration").Element("AddressableOutputs") != null)
                {
                    foreach (XElement xTarget in xCurSource.Element("ControlConfiguration").Element("AddressableOutputs").Elements("AddressableOutput"))
                    {
                        // Duplicate output names make Dictionary.Add throw, which aborts the
                        // question.
                        this.AddressableOutputs.Add(xTarget.Attribute("OutputName").Value, xTarget.Attribute("OutputType").Value);
                    }
                }

                // These configurations are built without a Configuration section. A later Details
                // block for these types is not replaced by the switch below, because they have no
                // case there.
                switch (this.ControlTypeEnum)
                {
                    case ROControlType.MPListField: Configuration = new MPListFieldConfiguration(xCurSource, this, targetClass); break;
                    // The XmlElement constructor overload is chosen for null. IsRenderAsCheckbox
                    // is filled in later through AddExtendedConfig.
                    case ROControlType.TrueFalseField: Configuration = new BooleanFieldConfiguration(null); break;
                }

                if (xCurSource.Element("ControlConfiguration").Element("Configuration") != null)
                {
                    // Details may be null here. Each configuration constructor receives it as-is,
                    // and only Unknown guards against null.
                    XElement xColumnDetails = xCurSource.Element("ControlConfiguration").Element("Configuration").Element("Details");
                    switch (this.ControlTypeEnum)
                    {
                        case ROControlType.StringField: Configuration = new StringFieldConfiguration(xColumnDetails); break;
                        case ROControlType.DateField: Configuration = new DateFieldConfiguration(xColumnDetails); break;
                        case ROControlType.InsancePickerField:
                            // The flags are read before the tokens are stripped. The order
                            // matters: removing the tokens first would leave both flags false.
                            Configuration = new InsancePickerFieldConfiguration(xColumnDetails) { IsDoNotPreload = this.Prompt.Contains(Constants.Token_NoPreloadForQuery), IsExpandByDefault = this.Prompt.Contains(Constants.Token_ExpandResults) };
                            if (this.Prompt.Contains(Constants.Token_NoPreloadForQuery))
                            {
                                // Assigning through Prompt runs the default-value token parsing
                                // again on the trimmed text.
                                Prompt = Prompt.Replace(Constants.Token_NoPreloadForQuery, "");
                            }
                            if (this.Prompt.Contains(Constants.Token_ExpandResults))
                            {
                                Prompt = Prompt.Replace(Constants.Token_ExpandResults, "");
                            }
                            break;
                        case ROControlType.DoubleField: Configuration = new DoubleFieldConfiguration(xColumnDetails); break;
                        case ROControlType.IntField: Configuration = new IntFieldConfiguration(xColumnDetails); break;
                        case ROControlType.InnerListField: Configuration = new InnerListFieldConfiguration(xColumnDetails); break;
                        case ROControlType.AttachmentField: Configuration = new AttachmentFieldConfiguration(xColumnDetails); break;
                        case ROControlType.Unknown: if (xColumnDetails != null) { Configuration = new GeneralFieldConfiguration(xColumnDetails); } break;
                        case ROControlType.ExternalQuery: Configuration = new ExternalQueryFieldConfiguration(xColumnDetails); break;
                    }

                }
                // Attachment questions always end up with a configuration, even with no
                // Configuration section, so the 2048 KB default applies. This only holds when
                // ControlConfiguration itself exists.
                if (this.ControlTypeEnum == ROControlType.AttachmentField && Configuration == null)
                {
                    Configuration = new AttachmentFieldConfiguration((XElement)null);
                }
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Ordinal, Prompt);
        }
    }
}
