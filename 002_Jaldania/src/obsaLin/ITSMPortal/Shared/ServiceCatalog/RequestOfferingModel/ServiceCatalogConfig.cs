namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using obsaLin.ITSMPortal.Shared.Framework;
    using System.ComponentModel;

    /// <summary>
    /// Abstract Base Class for related grid fields (Instance Picker, External Query)
    /// </summary>
    public abstract class GridFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// A field that holds all columns of the GridFieldConfiguration object
        /// </summary>
        private ObservableCollection<InsancePickerColumn> columns = new ObservableCollection<InsancePickerColumn>();

        /// <summary>
        /// Initializes a new instance of the GridFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the grid field configuration</param>
        public GridFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public GridFieldConfiguration(XmlElement xmlColumnConfig) : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets currently configured Columns
        /// </summary>
        public ObservableCollection<InsancePickerColumn> Columns
        {
            get
            {
                return this.columns;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsMultiSelectAllowed
        /// </summary>
        [DefaultValue(true)]
        public bool IsMultiSelectAllowed
        {
            get { return GetPropertyValue<bool>("IsMultiSelectAllowed", false); }
            set { SetPropertyValue(value, "IsMultiSelectAllowed"); }
        }

        /// <summary>
        ///   Gets or sets a value indicating whether HideDetailsView
        /// </summary>
        [DefaultValue(false)]
        public bool HideDetailsView
        {
            get { return GetPropertyValue<bool>("HideDetailsView", false); }
            set { SetPropertyValue(value, "HideDetailsView"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether grid is expanded by default
        /// </summary>
        [DefaultValue(false)]
        public bool IsExpandByDefault
        {
            get { return GetPropertyValue<bool>("IsExpandByDefault", false); }
            set { SetPropertyValue(value, "IsExpandByDefault"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is hide search bar
        /// </summary>
        [DefaultValue(false)]
        public bool IsHideSearchBar
        {
            get { return GetPropertyValue<bool>("IsHideSearchBar", false); }
            set { SetPropertyValue(value, "IsHideSearchBar"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is clear and hide search
        /// </summary>
        [DefaultValue(false)]
        public bool IsClearAndHideSearch
        {
            get { return GetPropertyValue<bool>("IsClearAndHideSearch", false); }
            set { SetPropertyValue(value, "IsClearAndHideSearch"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the grid is not preloaded on page load
        /// </summary>
        public bool IsDoNotPreload
        {
            get { return GetPropertyValue<bool>("IsDoNotPreload", false); }
            set { SetPropertyValue(value, "IsDoNotPreload"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether UsePaging
        /// </summary>
        [DefaultValue(false)]
        public bool UsePaging
        {
            get { return GetPropertyValue<bool>("UsePaging", false); }
            set { SetPropertyValue(value, "UsePaging"); }
        }

        /// <summary>
        ///  Gets or sets reload the grid when one of the following fields changes value
        /// </summary>
        public string RefreshOnChangeList
        {
            get { return GetPropertyValue<string>("RefreshOnChangeList", null); }
            set { SetPropertyValue(value, "RefreshOnChangeList"); }
        }

        /// <summary>
        ///  Gets or sets automatically add selection if only one instance is returned by the query
        /// </summary>
        [DefaultValue(true)]
        public bool AutoAddWithOneInstance
        {
            get { return GetPropertyValue<bool>("AutoAddWithOneInstance", true); }
            set { SetPropertyValue(value, "AutoAddWithOneInstance"); }
        }

        /// <summary>
        ///  Gets or sets a value indicating whether IsRenderStringsAsHtml
        /// </summary>
        [DefaultValue(false)]
        public bool IsRenderStringsAsHtml
        {
            get { return GetPropertyValue<bool>("IsRenderStringsAsHtml", false); }
            set { SetPropertyValue(value, "IsRenderStringsAsHtml"); }
        }

        /// <summary>
        /// Reads the grid settings shared by all grid fields. Each flag is first taken from an
        /// attribute and then from a child element of the same name, so when both are present the
        /// element wins. bool.Parse accepts only "true" or "false" in any letter case, surrounded
        /// by optional whitespace; any other text throws a FormatException.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            // set IsMultiSelectAllowed from attribute or from node-value (old format)
            if (xConfigDetails.Attribute("IsMultiSelectAllowed") != null)
            {
                // The attribute form is read first; the element check below may still overwrite
                // it.
                this.IsMultiSelectAllowed = bool.Parse(xConfigDetails.Attribute("IsMultiSelectAllowed").Value);
            }
            else
            {
                // With no attribute, multi-select is switched on here, so the getter's fallback of
                // false only applies when Init has not run.
                this.IsMultiSelectAllowed = true;
            }

            // The element form is what ToXml writes, so configurations saved by this class always
            // take this branch.
            if (xConfigDetails.Element("IsMultiSelectAllowed") != null)
            {
                this.IsMultiSelectAllowed = bool.Parse(xConfigDetails.Element("IsMultiSelectAllowed").Value);
            }

            // set HideDetailsView from attribute or from node-value (old format)
            if (xConfigDetails.Attribute("HideDetailsView") != null)
            {
                this.HideDetailsView = bool.Parse(xConfigDetails.Attribute("HideDetailsView").Value);
            }
            else
            {
                // Sets the value explicitly so it is stored even when neither form is present.
                this.HideDetailsView = false;
            }

            if (xConfigDetails.Element("HideDetailsView") != null)
            {
                this.HideDetailsView = bool.Parse(xConfigDetails.Element("HideDetailsView").Value);
            }

            // Columns are appended in document order, and that order is kept when ToXml writes
            // them back. Column elements are optional; a missing Columns element leaves the
            // collection as it was.
            if (xConfigDetails.Element("Columns") != null)
            {
                foreach (XElement column in xConfigDetails.Element("Columns").Elements("Column"))
                {
                    this.Columns.Add(new InsancePickerColumn(column));
                }
            }

            // UsePaging, RefreshOnChangeList and the flags read by subclasses have no attribute
            // form and are only set when their element exists.
            if (xConfigDetails.Element("UsePaging") != null)
            {
                this.UsePaging = bool.Parse(xConfigDetails.Element("UsePaging").Value);
            }

            if (xConfigDetails.Element("RefreshOnChangeList") != null)
            {
                // An empty element yields an empty string here, not null.
                this.RefreshOnChangeList = xConfigDetails.Element("RefreshOnChangeList").Value;
            }

            if (xConfigDetails.Element("AutoAddWithOneInstance") != null)
            {
                this.AutoAddWithOneInstance = bool.Parse(xConfigDetails.Element("AutoAddWithOneInstance").Value);
            }
            else
            {
                // A missing element means "add automatically", matching the getter's fallback of
                // true.
                this.AutoAddWithOneInstance = true;
            }
        }

        /// <summary>
        /// Returns a fragment of sibling elements with no enclosing root; the caller is expected to
        /// wrap it. bool values interpolate as "True" or "False", which bool.Parse in Init reads
        /// back.
        /// </summary>
        public override string ToXml()
        {
            var result = "";

            result += $"<IsMultiSelectAllowed>{IsMultiSelectAllowed}</IsMultiSelectAllowed>";
            result += $"<HideDetailsView>{HideDetailsView}</HideDetailsView>";
            result += $"<UsePaging>{UsePaging}</UsePaging>";
            // A null list is written as an empty element, which Init reads back as an empty string
            // rather than null.
            result += $"<RefreshOnChangeList>{System.Security.SecurityElement.Escape(RefreshOnChangeList)}</RefreshOnChangeList>";
            result += $"<AutoAddWithOneInstance>{AutoAddWithOneInstance}</AutoAddWithOneInstance>";

            var columnsString = "<Columns>";
            foreach (var column in Columns)
            {
                // Writes the same attribute names that the InsancePickerColumn constructor reads,
                // so a column survives a save and reload.
                columnsString += $"<Column DisplayName=\"{System.Security.SecurityElement.Escape(column.PropertyDisplayName)}\" Name=\"{System.Security.SecurityElement.Escape(column.PropertyName)}\" Type=\"{System.Security.SecurityElement.Escape(column.PropertyType)}\" Visible=\"{column.PropertyVisible}\" AddToUserInput=\"{column.PropertyAddToUserInput}\" AddToSummary=\"{column.PropertyAddToSummary}\" />";
            }
            columnsString += "</Columns>";

            result += columnsString;

            return result;
        }

        /// <summary>
        /// One column shown in a grid field, read from a Column element.
        /// </summary>
        public class InsancePickerColumn : NotifyPropertyChanged
        {
            /// <summary>
            /// Built once by the static constructor and shared by every column. Keys are lower-case
            /// type names.
            /// </summary>
            private static Dictionary<string, Type> columnTypeMapping;

            static InsancePickerColumn()
            {
                columnTypeMapping = new Dictionary<string, Type>();
                columnTypeMapping.Add("string", typeof (string));
                columnTypeMapping.Add("datetime", typeof (DateTime));
                columnTypeMapping.Add("int", typeof (int));
                columnTypeMapping.Add("double", typeof (double));
                columnTypeMapping.Add("bool", typeof (bool));
            }

            /// <summary>
            /// Returns the shared dictionary itself, so a change made through it is seen by every
            /// caller.
            /// </summary>
            public static Dictionary<string, Type> ColumnTypeMapping
            {
                get { return columnTypeMapping; }
            }

            public string PropertyName { get; set; }


            public string PropertyDisplayName { get; set; }


            public string PropertyType { get; set; }

            public bool PropertyVisible { get; set; } = true;

            public bool PropertyAddToUserInput { get; set; } = true;

            public bool PropertyAddToSummary { get; set; } = true;

            /// <summary>
            /// Defaults for a column created in code: string type and visible.
            /// </summary>
            public InsancePickerColumn()
            {
                this.PropertyType = "string";
                this.PropertyVisible = true;
            }

            /// <summary>
            /// Chains to the parameterless constructor first so the defaults are in place before
            /// the attributes are applied.
            /// </summary>
            public InsancePickerColumn(XElement xColumnDetails) : this()
            {
                // Name and DisplayName are required. A missing attribute makes .Value throw a
                // NullReferenceException.
                this.PropertyName = xColumnDetails.Attribute("Name").Value;
                this.PropertyDisplayName = xColumnDetails.Attribute("DisplayName").Value;
                // A missing Type attribute sets PropertyType to null, replacing the "string"
                // default from the parameterless constructor.
                this.PropertyType = xColumnDetails.Attribute("Type")?.Value;

                // A missing attribute counts as true. A present one must parse as a bool or the
                // constructor throws. The next two lines follow the same rule.
                this.PropertyVisible = (xColumnDetails.Attribute("Visible") == null || bool.Parse(xColumnDetails.Attribute("Visible").Value));
                this.PropertyAddToUserInput = (xColumnDetails.Attribute("AddToUserInput") == null || bool.Parse(xColumnDetails.Attribute("AddToUserInput").Value));
                this.PropertyAddToSummary = (xColumnDetails.Attribute("AddToSummary") == null || bool.Parse(xColumnDetails.Attribute("AddToSummary").Value));
            }
        }
    }

    /// <summary>
    /// Class that holds available configurations for an Instance Picker Field
    /// </summary>
    public class InsancePickerFieldConfiguration : GridFieldConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the InsancePickerFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the instance picker configuration</param>
        public InsancePickerFieldConfiguration(XElement xColumnDetails) : base (xColumnDetails)
        {
        }
        public InsancePickerFieldConfiguration(XmlElement xmlColumnConfig) : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets or sets the id of the class or type projection
        /// </summary>
        public Guid ClassOdTypeProjectionId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsTypeProjection
        /// </summary>
        public bool IsTypeProjection { get; set; }

        /// <summary>
        /// Gets or sets criteria for returned instances/values
        /// </summary>
        public string Criteria { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether CurrentUser should be set as default value
        /// </summary>
        [DefaultValue(false)]
        public bool IsSetCurrentUserAsDefaultValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsAddToUserInputAndRelationships
        /// </summary>
        [DefaultValue(false)]
        public bool IsAddToUserInputAndRelationships { get; set; }

        /// <summary>
        /// Gets or sets InstancePickerCustomView
        /// </summary>
        public string InstancePickerCustomView { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the selected instances should be added as related objects
        /// </summary>
        public bool AddSelectedItemsAsRelatedItems { get; set; }

        /// <summary>
        /// Reads the shared grid settings through the base class first, then the instance picker
        /// settings.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            base.Init(xConfigDetails);

            // ClassOrProjection and its Id and IsProjection attributes are required. A missing one
            // throws a NullReferenceException, and an Id that is not a GUID throws a
            // FormatException.
            this.ClassOdTypeProjectionId = new Guid(xConfigDetails.Element("ClassOrProjection").Attribute("Id").Value);
            this.IsTypeProjection = bool.Parse(xConfigDetails.Element("ClassOrProjection").Attribute("IsProjection").Value);

            if (xConfigDetails.Element("Criteria") != null)
            {
                // The element's text is itself a complete XML document and is parsed as one.
                // Malformed text throws an XmlException.
                var criteria = xConfigDetails.Element("Criteria").Value;
                if (string.IsNullOrEmpty(criteria) == false)
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(criteria);
                    var nm = new XmlNamespaceManager(xmlDoc.NameTable);
                    // The criteria document uses a default namespace, so the XPath below needs a
                    // prefix bound to it to match any element.
                    nm.AddNamespace("x", "http://tempuri.org/Criteria.xsd");
                    // Only the inner XML of the Freeform node is kept; everything around it is
                    // dropped.
                    var freeformCriteria = xmlDoc.SelectSingleNode("/x:QueryCriteria/x:Criteria/x:FreeformCriteria/x:Freeform", nm);
                    // If the path does not match, Criteria keeps whatever value it already had.
                    if (freeformCriteria != null)
                    {
                        this.Criteria = freeformCriteria.InnerXml;
                    }
                }
                else
                {
                    // An empty Criteria element clears the criteria.
                    this.Criteria = null;
                }
            }

            // Both the element and its attribute are optional; without them
            // AddSelectedItemsAsRelatedItems keeps its current value.
            if (xConfigDetails.Element("RelationshipConfiguration") != null && xConfigDetails.Element("RelationshipConfiguration").Attribute("AddSelectedItemsAsRelatedItems") != null)
            {
                this.AddSelectedItemsAsRelatedItems = bool.Parse(xConfigDetails.Element("RelationshipConfiguration").Attribute("AddSelectedItemsAsRelatedItems").Value);
            }
        }
    }

    /// <summary>
    ///  Class that holds available configurations for an External Query Field
    /// </summary>
    public class ExternalQueryFieldConfiguration : GridFieldConfiguration
    {
        /// <summary>
        /// Defines the available query types for external queries
        /// </summary>
        public enum QueryTypeEnum
        {
            /// <summary>
            /// Only one query source is active at a time. Init picks it from whichever
            /// configuration block is present, and ToXml writes only that block.
            /// </summary>
            PowerShell,
            SQL,
            CSV
        }

        /// <summary>
        /// The Description attributes give the display text for each direction.
        /// </summary>
        public enum OrderByDirection
        {
            [Description("Ascending")]
            Ascending,
            [Description("Descending")]
            Descending
        }

        /// <summary>
        /// One entry of the SQL ORDER BY list. Entries are kept in the order they are applied.
        /// </summary>
        public class OrderedColumn
        {
            public string ColumnName { get; set; }

            public OrderByDirection Direction { get; set; }
        }

        /// <summary>
        /// A field that holds all columns the SQL query is ordered by
        /// </summary>
        private ObservableCollection<OrderedColumn> orderBy = new ObservableCollection<OrderedColumn>();

        /// <summary>
        /// Initializes a new instance of the ExternalQueryFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the external query configuration</param>
        public ExternalQueryFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public ExternalQueryFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets or sets the query type
        /// </summary>
        public QueryTypeEnum QueryType
        {
            // PowerShell is returned when no query type has been stored.
            get { return GetPropertyValue<QueryTypeEnum>("QueryType", QueryTypeEnum.PowerShell); }
            set { SetPropertyValue(value, "QueryType"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether PSHIsDebugMode
        /// </summary>
        public bool PSHIsDebugMode
        {
            // Debug mode is reported as on when nothing has been stored.
            get { return GetPropertyValue<bool>("PSHIsDebugMode", true); }
            set { SetPropertyValue(value, "PSHIsDebugMode"); }
        }

        /// <summary>
        /// Gets or sets a value for PSHScriptId
        /// </summary>
        public Guid PSHScriptId
        {
            get { return GetPropertyValue<Guid>("PSHScriptId", default(Guid)); }
            set { SetPropertyValue(value, "PSHScriptId"); }
        }

        /// <summary>
        /// Gets or sets a value for CustomView
        /// </summary>
        public string CustomView
        {
            get { return GetPropertyValue<string>("CustomView", null); }
            set { SetPropertyValue(value, "CustomView"); }
        }

        /// <summary>
        /// Gets or sets a value for SQLConnectionString
        /// </summary>
        public string SQLConnectionString
        {
            get { return GetPropertyValue<string>("SQLConnectionString", null); }
            set { SetPropertyValue(value, "SQLConnectionString"); }
        }

        /// <summary>
        /// Gets or sets the SQL query
        /// </summary>
        public string SQLQuery
        {
            get { return GetPropertyValue<string>("SQLQuery", null); }
            set { SetPropertyValue(value, "SQLQuery"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the SQL query runs with the user account
        /// </summary>
        public bool SQLIsUseUserAccount
        {
            get { return GetPropertyValue<bool>("SQLIsUseUserAccount", false); }
            set { SetPropertyValue(value, "SQLIsUseUserAccount"); }
        }

        /// <summary>
        /// Gets or sets the path of the CSV file
        /// </summary>
        public string CSVPath
        {
            get { return GetPropertyValue<string>("CSVPath", null); }
            set { SetPropertyValue(value, "CSVPath"); }
        }

        /// <summary>
        /// Gets or sets the delimiter of the CSV file
        /// </summary>
        public char CSVDelimiter
        {
            // A semicolon is returned when no delimiter has been stored.
            get { return GetPropertyValue<char>("CSVDelimiter", ';'); }
            set { SetPropertyValue(value, "CSVDelimiter"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the CSV file has headers
        /// </summary>
        public bool CSVHasHeaders
        {
            get { return GetPropertyValue<bool>("CSVHasHeaders", false); }
            set { SetPropertyValue(value, "CSVHasHeaders"); }
        }

        public ObservableCollection<OrderedColumn> SQLOrderBy
        {
            get { return orderBy; }
        }

        /// <summary>
        /// The base class is read first so that the columns and shared flags are set before the
        /// query settings.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            base.Init(xConfigDetails);

            if (xConfigDetails.Element("IsClearAndHideSearch") != null)
            {
                this.IsClearAndHideSearch = bool.Parse(xConfigDetails.Element("IsClearAndHideSearch").Value);
            }

            if (xConfigDetails.Element("IsExpandByDefault") != null)
            {
                this.IsExpandByDefault = bool.Parse(xConfigDetails.Element("IsExpandByDefault").Value);
                // IsHideSearchBar is only read when IsExpandByDefault is present. ToXml writes the
                // two elements together only when expansion is on, so a saved IsHideSearchBar is
                // ignored otherwise.
                if (xConfigDetails.Element("IsHideSearchBar") != null)
                {
                    this.IsHideSearchBar = bool.Parse(xConfigDetails.Element("IsHideSearchBar").Value);
                }
            }

            if (xConfigDetails.Element("IsDoNotPreload") != null)
            {
                this.IsDoNotPreload = bool.Parse(xConfigDetails.Element("IsDoNotPreload").Value);
            }

            if (xConfigDetails.Element("IsRenderStringsAsHtml") != null)
            {
                this.IsRenderStringsAsHtml = bool.Parse(xConfigDetails.Element("IsRenderStringsAsHtml").Value);
            }

            if (xConfigDetails.Element("CustomView") != null)
            {
                this.CustomView = xConfigDetails.Element("CustomView").Value;
            }

            // The configuration blocks are checked in a fixed order: PowerShell, then SQL, then
            // CSV. If more than one is present, only the first one found is used.
            if (xConfigDetails.Element("PSHConfiguration") != null)
            {
                this.QueryType = QueryTypeEnum.PowerShell;

                var pshConfig = xConfigDetails.Element("PSHConfiguration");
                if (pshConfig.Element("DebugMode") != null)
                {
                    this.PSHIsDebugMode = bool.Parse(pshConfig.Element("DebugMode").Value);
                }

                if (pshConfig.Element("ExternalScriptId") != null)
                {
                    // A script id that is not a GUID throws a FormatException.
                    this.PSHScriptId = new Guid(pshConfig.Element("ExternalScriptId").Value);
                }
            }
            else if (xConfigDetails.Element("SQLConfiguration") != null)
            {
                this.QueryType = QueryTypeEnum.SQL;

                var sqlConfig = xConfigDetails.Element("SQLConfiguration");
                if (sqlConfig.Element("SQLConnectionString") != null)
                {
                    this.SQLConnectionString = sqlConfig.Element("SQLConnectionString").Value;
                }

                if (sqlConfig.Element("SQLQuery") != null)
                {
                    this.SQLQuery = sqlConfig.Element("SQLQuery").Value;
                }

                if (sqlConfig.Element("SQLIsUseUserAccount") != null)
                {
                    this.SQLIsUseUserAccount = bool.Parse(sqlConfig.Element("SQLIsUseUserAccount").Value);
                }

                if (sqlConfig.Element("SQLOrderBy") != null)
                {
                    // Every child element is taken as an order entry, whatever its name. Both
                    // attributes are required; Enum.Parse is case-sensitive, so "ascending"
                    // throws.
                    foreach (var orderByElement in sqlConfig.Element("SQLOrderBy").Elements())
                    {
                        this.SQLOrderBy.Add(new OrderedColumn()
                        {
                            ColumnName = orderByElement.Attribute(XName.Get("ColumnName")).Value,
                            Direction =
                                (OrderByDirection)
                                    Enum.Parse(typeof (OrderByDirection),
                                        orderByElement.Attribute(XName.Get("Direction")).Value)
                        });
                    }
                }
            }
            else if (xConfigDetails.Element("CSVConfiguration") != null)
            {
                this.QueryType = QueryTypeEnum.CSV;

                var csvConfig = xConfigDetails.Element("CSVConfiguration");
                if (csvConfig.Element("CSVPath") != null)
                {
                    this.CSVPath = csvConfig.Element("CSVPath").Value;
                }

                if (csvConfig.Element("CSVDelimiter") != null)
                {
                    // Only the first character is kept. An empty element gives '\0'.
                    this.CSVDelimiter = csvConfig.Element("CSVDelimiter").Value.FirstOrDefault();
                }

                if (csvConfig.Element("CSVHasHeaders") != null)
                {
                    this.CSVHasHeaders = bool.Parse(csvConfig.Element("CSVHasHeaders").Value);
                }
            }
            else
            {
                // One of the three configuration blocks must be present, or loading fails.
                throw new Exception("Wrong configuration of the External Query");
            }
        }

        /// <summary>
        /// Writes only the block for the current QueryType, so settings for the other query types
        /// are not saved. The shared grid settings from the base class are appended at the end.
        /// </summary>
        public override string ToXml()
        {
            string result = "";

            result += $"<IsClearAndHideSearch>{IsClearAndHideSearch}</IsClearAndHideSearch>";

            // Both elements are written only when expansion is on, matching the nested read in
            // Init.
            if (IsExpandByDefault == true)
            {
                result += $"<IsExpandByDefault>{IsExpandByDefault}</IsExpandByDefault>";
                result += $"<IsHideSearchBar>{IsHideSearchBar}</IsHideSearchBar>";
            }

            result += $"<IsDoNotPreload>{IsDoNotPreload}</IsDoNotPreload>";
            result += $"<CustomView>{CustomView}</CustomView>";
            result += $"<IsRenderStringsAsHtml>{IsRenderStringsAsHtml}</IsRenderStringsAsHtml>";

            switch (this.QueryType)
            {
                case QueryTypeEnum.PowerShell:
                    // The embedded line breaks are whitespace between elements and do not change
                    // what Init reads.
                    result += $"<PSHConfiguration>\r\n<ExternalScriptId>{PSHScriptId}</ExternalScriptId>\r\n<DebugMode>{PSHIsDebugMode}</DebugMode>\r\n</PSHConfiguration>";
                    break;
                case QueryTypeEnum.SQL:
                    var sqlOrderByString = "";
                    // With no order entries the SQLOrderBy element is left out, and Init then adds
                    // nothing to the list.
                    if (this.SQLOrderBy.Count > 0)
                    {
                        sqlOrderByString += "<SQLOrderBy>";
                        sqlOrderByString += String.Join(Environment.NewLine,
                            this.SQLOrderBy.Select(
                                c => $"<OrderBy ColumnName=\"{c.ColumnName}\" Direction=\"{c.Direction}\" />").ToArray());
                        sqlOrderByString += "</SQLOrderBy>";
                    }
                    // The connection string and the query are wrapped in CDATA so their text is
                    // stored as written.
                    result += $"<SQLConfiguration>\r\n<SQLConnectionString><![CDATA[{SQLConnectionString}]]></SQLConnectionString>\r\n<SQLQuery><![CDATA[{SQLQuery}]]></SQLQuery>\r\n<SQLIsUseUserAccount>{SQLIsUseUserAccount}</SQLIsUseUserAccount>\r\n{sqlOrderByString}\r\n</SQLConfiguration>";
                    break;
                case QueryTypeEnum.CSV:
                    result += $"<CSVConfiguration>\r\n<CSVPath>{System.Security.SecurityElement.Escape(CSVPath)}</CSVPath>\r\n<CSVDelimiter>{CSVDelimiter}</CSVDelimiter>\r\n<CSVHasHeaders>{CSVHasHeaders}</CSVHasHeaders>\r\n</CSVConfiguration>";
                    break;
            }

            if (!string.IsNullOrEmpty(this.CustomView))
            {
                result += $"<CustomView>{this.CustomView}</CustomView>";
            }

            // Adds the shared grid settings and columns.
            result += base.ToXml();

            return result;
        }
    }

    /// <summary>
    /// Class that holds available configurations for a String Field
    /// </summary>
    public class StringFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Defaults for a field created in code: no length limit, a minimum of 0 and a maximum of
        /// int.MaxValue. A field loaded from XML uses -1 for missing limits instead.
        /// </summary>
        public StringFieldConfiguration()
        {
            this.SelectedContentConstraint = this.RegexErrorPanelVisibility = this.RegularExpression = this.RegularExpressionToolTip = "";
            this.LimitStringLength = false;
            MinimumLength = 0;
            this.MaximumLength = int.MaxValue;
        }

        /// <summary>
        /// Initializes a new instance of the StringFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the string field configuration</param>
        public StringFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public StringFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating string constraints
        /// </summary>
        public string SelectedContentConstraint { get; set; }

        /// <summary>
        /// Gets or sets a value indicating visibility errors of regex string input
        /// </summary>
        public string RegexErrorPanelVisibility { get; set; }

        /// <summary>
        /// Gets or sets a value indicating string length limit
        /// </summary>
        public bool LimitStringLength { get; set; }

        /// <summary>
        /// Gets or sets a value indicating string minimum length
        /// </summary>
        public int MinimumLength { get; set; }

        /// <summary>
        /// Gets or sets a value indicating string maximum length
        /// </summary>
        public int MaximumLength { get; set; }

        /// <summary>
        /// Gets or sets a value indicating regex
        /// </summary>
        public string RegularExpression { get; set; }

        /// <summary>
        /// Gets or sets a value indicating regex tooltip
        /// </summary>
        public string RegularExpressionToolTip { get; set; }

        public bool IsHideString { get; set; }

        /// <summary>
        /// Missing text elements become empty strings, and missing length limits become -1. Values
        /// that cannot be parsed throw.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            this.SelectedContentConstraint = xConfigDetails.Element("SelectedContentConstraint") == null ? "" : xConfigDetails.Element("SelectedContentConstraint").Value;
            this.RegexErrorPanelVisibility = xConfigDetails.Element("RegexErrorPanelVisibility") == null ? "" : xConfigDetails.Element("RegexErrorPanelVisibility").Value;
            this.LimitStringLength = xConfigDetails.Element("LimitStringLength") != null && bool.Parse(xConfigDetails.Element("LimitStringLength").Value);
            // -1 marks a limit that was not stored, as distinct from a stored 0.
            this.MinimumLength = xConfigDetails.Element("MinimumLength") == null ? -1 : int.Parse(xConfigDetails.Element("MinimumLength").Value);
            this.MaximumLength = xConfigDetails.Element("MaximumLength") == null ? -1 : int.Parse(xConfigDetails.Element("MaximumLength").Value);
            this.RegularExpression = xConfigDetails.Element("RegularExpression") == null ? "" : xConfigDetails.Element("RegularExpression").Value;
            this.RegularExpressionToolTip = xConfigDetails.Element("RegularExpressionToolTip") == null ? "" : xConfigDetails.Element("RegularExpressionToolTip").Value;
        }

        /// <summary>
        /// Reads settings stored apart from the main configuration. A null element changes nothing.
        /// </summary>
        internal void AddExtendedConfig(XElement xConfigDetails)
        {
            if (xConfigDetails == null)
            {
                return;
            }

            // A missing element means the string is not hidden.
            this.IsHideString = xConfigDetails.Element("IsHideString") != null && bool.Parse(xConfigDetails.Element("IsHideString").Value);
        }
    }

    /// <summary>
    /// Class that holds available configurations for a Date Field
    /// </summary>
    public class DateFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the DateFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the date field configuration</param>
        public DateFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public DateFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating date selection constraints
        /// </summary>
        public string SelectedDateConstraint { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to limit the earliest selectable date
        /// </summary>
        public bool LimitEarliestDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to limit the latest selectable date
        /// </summary>
        public bool LimitLatestDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating NumberOfDaysAfterRelativeStart
        /// </summary>
        public int NumberOfDaysAfterRelativeStart { get; set; }

        /// <summary>
        /// Gets or sets a value indicating RelativeStartOffsetInDays
        /// </summary>
        public int RelativeStartOffsetInDays { get; set; }

        /// <summary>
        /// Gets or sets a value for StartDate
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Gets or sets a value for EndDate
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show the time picker
        /// </summary>
        public bool ShowTimePicker { get; set; }

        /// <summary>
        /// A null element leaves every property at its default.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            if (xConfigDetails != null)
            {
                this.SelectedDateConstraint = xConfigDetails.Element("SelectedDateConstraint") == null ? "" : xConfigDetails.Element("SelectedDateConstraint").Value;
                this.LimitEarliestDate = xConfigDetails.Element("LimitEarliestDate") != null && bool.Parse(xConfigDetails.Element("LimitEarliestDate").Value);
                this.LimitLatestDate = xConfigDetails.Element("LimitLatestDate") != null && bool.Parse(xConfigDetails.Element("LimitLatestDate").Value);
                // A missing day count is read as 0.
                this.NumberOfDaysAfterRelativeStart = xConfigDetails.Element("NumberOfDaysAfterRelativeStart") == null ? 0 : int.Parse(xConfigDetails.Element("NumberOfDaysAfterRelativeStart").Value);
                this.RelativeStartOffsetInDays = xConfigDetails.Element("RelativeStartOffsetInDays") == null ? 0 : int.Parse(xConfigDetails.Element("RelativeStartOffsetInDays").Value);
                // DateTime.MinValue stands for a date that was not stored. DateTime.Parse uses the
                // current culture, so the same text can give a different date on a server with a
                // different culture.
                this.StartDate = xConfigDetails.Element("StartDate") == null ? DateTime.MinValue : DateTime.Parse(xConfigDetails.Element("StartDate").Value);
                this.EndDate = xConfigDetails.Element("EndDate") == null ? DateTime.MinValue : DateTime.Parse(xConfigDetails.Element("EndDate").Value);
                this.ShowTimePicker = xConfigDetails.Element("ShowTimePicker") != null && bool.Parse(xConfigDetails.Element("ShowTimePicker").Value);
            }
        }
    }

    /// <summary>
    /// Class that holds available configurations for a Double Field
    /// </summary>
    public class DoubleFieldConfiguration : ROConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the DoubleFieldConfiguration class from parameter XElement
        /// </summary>
        /// <param name="xColumnDetails">Details containing the double field configuration</param>
        public DoubleFieldConfiguration(XElement xColumnDetails)
            : base(xColumnDetails)
        {
        }

        public DoubleFieldConfiguration(XmlElement xmlColumnConfig)
            : base(xmlColumnConfig)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether to limit the double range
        /// </summary>
        public bool LimitDoubleRange { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the value of minimum double
        /// </summary>
        public double MinimumValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the value of maximum double
        /// </summary>
        public double MaximumValue { get; set; }

        /// <summary>
        /// A missing bound is read as 0.0, so a missing minimum and a missing maximum give the
        /// range 0..0.
        /// </summary>
        protected override void Init(XElement xConfigDetails)
        {
            // Numbers are parsed with a fixed culture so they read the same on any server. For
            // example, "1,234.5" gives 1234.5; under a culture that uses a comma as the decimal
            // separator, the same text would not give that value.
            var temp = new System.Globalization.CultureInfo("en-US");
            this.LimitDoubleRange = xConfigDetails.Element("LimitDoubleRange") != null && bool.Parse(xConfigDetails.Element("LimitDoubleRange").Value);
            this.MinimumValue = xConfigDetails.Element("MinimumValue") == null ? 0.0 : double.Parse(xConfigDetails.Element("MinimumValue").Value, temp);
            this.MaximumValue = xConfigDetails.Element("MaximumValue") == null ? 0.0 : double.Parse(xConfigDetails.Element("MaximumValue").Value, temp);
        }
    }
}
