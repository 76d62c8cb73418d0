/*
 * Models for views read from management pack definitions. ColumnInfo is the main piece: assigning
 * DisplayMemberBinding, Property or CellTemplate triggers parsing. That parsing derives the field
 * to fetch, a custom column configuration, an HTML column template and the filter, sort and
 * grouping flags, so the order in which these setters run affects the result.
 * WorkItemCalendarConfiguration reads the calendar mode, date properties and criteria from a view
 * configuration. The other types hold support group mappings read from JSON, user roles and a
 * result list with a count.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class SupportAssigmentMappingData
    {
        public string MappedGroupName { get; set; }
        public string MappedGroupDomain { get; set; }
        public string MappedGroupDisplayName { get; set; }
        public Guid MappedEnumId { get; set; }

        /// <summary>
        /// Expects a JSON array of mapping objects. A JSON null yields null, and malformed JSON
        /// throws from the serializer. Both readers are disposed when the method returns.
        /// </summary>
        public static List<SupportAssigmentMappingData> FromJson(string json)
        {
            JsonSerializer serializer = new JsonSerializer();
            using (StringReader sr = new StringReader(json))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                List<SupportAssigmentMappingData> supportTeamMapping = serializer.Deserialize<List<SupportAssigmentMappingData>>(reader);

                return supportTeamMapping;
            }
        }
    }

    public class UserRoleModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Base for per-column settings that replace plain property binding;
    /// ParsePropertyNameFromBinding assigns its MultiValue and MultiBinding subclasses.
    /// </summary>
    public abstract class CustomColumnConfiguration
    {
        public string Type { get; set; }
    }

    /// <summary>
    /// Describes one grid column. Equality through IEquatable is based on Property and Name, and
    /// EqualityComparer&lt;T&gt;.Default, and so List lookups such as Contains, use it.
    /// </summary>
    public class ColumnInfo : IEquatable<ColumnInfo>
    {
        /// <summary>
        /// Starts as an empty string rather than null, so Equals can compare the names of columns
        /// whose Name was never set.
        /// </summary>
        public string Name { get; set; } = "";
        public string DisplayName { get; set; }
        [DefaultValue(true)]
        public bool Valid { get; set; } = true;
        public int Width { get; set; }
        public bool ExactWidth { get; set; }
        public Guid EnumTypeId { get; set; }
        public bool IsReturnAsBigInt { get; set; }
        public ManagementPackEntityPropertyTypes PropertyType { get; set; }
        public CustomColumnConfiguration CustomConfiguration { get; set; }
        public string HtmlTemplate { get; set; }

        public string PropertyToRetrieve { get; set; }

        private string displayMemberBinding;
        /// <summary>
        /// The value is trimmed before it is stored and then parsed at once, so setting it can
        /// overwrite Property, CustomConfiguration and AllowGrouping.
        /// </summary>
        public string DisplayMemberBinding
        {
            get { return displayMemberBinding; }
            set
            {
                displayMemberBinding = value;
                if (displayMemberBinding != null)
                {
                    displayMemberBinding = displayMemberBinding.Trim();
                }
                ParsePropertyNameFromBinding();
            }
        }


        private string cellTemplate;

        /// <summary>
        /// Setting this parses the XAML template right away. A template the parser does not
        /// recognise marks the column PortalNotSupported, and malformed XML throws XmlException
        /// from XDocument.Parse.
        /// </summary>
        public string CellTemplate
        {
            get { return cellTemplate; }
            set
            {
                cellTemplate = value;
                ParseCellTemplate();
            }
        }

        public ScsmPropertyAbsract ScsmProperty { get; set; }

        public string ColumnTemplate { get; set; }
        public string ColumnFilter { get; set; }
        public string SortingProperty { get; set; }

        /// <summary>
        /// Set by the SLA target time cases in ParseCellTemplate.
        /// </summary>
        public bool SkipGridParsing { get; set; }


        private string property;
        /// <summary>
        /// The getter derives the name from DisplayMemberBinding when none is stored, so even a
        /// read can create a CustomConfiguration.
        /// </summary>
        public string Property
        {
            get
            {
                if (String.IsNullOrEmpty(property))
                {
                    ParsePropertyNameFromBinding();
                }
                return property;
            }
            set
            {
                property = value;
                if (!String.IsNullOrEmpty(property))
                {
                    // The IsUpdatable marker is checked before the big-integer marker. So
                    // "Title$ReturnValueAsBigInt$$IsUpdatable$" becomes "Title" with
                    // IsReturnAsBigInt set, while "Title$IsUpdatable$$ReturnValueAsBigInt$" keeps
                    // "Title$IsUpdatable$".
                    if (property.EndsWith("$IsUpdatable$", StringComparison.Ordinal))
                    {
                        property = property.Substring(0, property.Length - "$IsUpdatable$".Length);
                    }
                    if (property.EndsWith("$ReturnValueAsBigInt$", StringComparison.Ordinal))
                    {
                        property = property.Substring(0, property.Length - "$ReturnValueAsBigInt$".Length);
                        this.IsReturnAsBigInt = true;
                    }
                }
                // Re-parsing after the assignment means a matching DisplayMemberBinding wins over
                // the value just assigned.
                ParsePropertyNameFromBinding();
            }
        }

        /// <summary>
        /// Enum columns expose EnumProperty instead of Property, so EnumProperty must be set for
        /// any column whose PropertyType is enum.
        /// </summary>
        public string Field
        {
            get
            {
                return (PropertyType != ManagementPackEntityPropertyTypes.@enum) ? Property : this.EnumProperty;
            }
        }
        string _dataType;
        public string DataType
        {
            get { return _dataType; }
            // The name is resolved with Type.GetType without throwing. A name that cannot be
            // resolved gives null, which GetColumnType maps to string, while "System.DateTime",
            // for example, gives datetime.
            set
            {
                _dataType = value;
                var t = Type.GetType(_dataType, false);
                PropertyType = GetColumnType(t);
            }
        }
        public string EnumProperty { get; set; }
        public Boolean AllowFilter { get; set; } = true;
        public Boolean AllowSorting { get; set; } = true;
        public int SortIndex { get; set; } = -1;
        public bool PortalNotSupported { get; set; }
        /// <summary>
        /// RenderField is simply the negation of PortalNotSupported, which ParseCellTemplate sets
        /// when it cannot map a template.
        /// </summary>
        public bool RenderField
        {
            get
            {
                return !PortalNotSupported;
            }
        }
        public string SortDirection { get; set; }
        public bool AllowGrouping { get; set; } = true;

        /// <summary>
        /// Captures the binding Path into propName for both {Binding ...} and prefix:Class markup
        /// extensions. It stops lazily at the first comma, white space or closing brace that ends
        /// the string, so "{Binding Path=Title, Mode=OneWay}" yields Title.
        /// </summary>
        string Regex_WPFBindingWithPath = @"^{\s*(?:Binding|(?'bindingNamespace'\w+):(?'bindingClass'\w+))\s+Path=\s*(?'propName'.+?)(?:\,+|\s+|}$)";
        /// <summary>
        /// Fallback pattern for bindings written without Path=.
        /// </summary>
        string Regex_WPFBinding = @"^{\s*(?:Binding|(?'bindingNamespace'\w+):(?'bindingClass'\w+))\s+(.+)\s*}$";

        public ColumnInfo()
        {
        }

        /// <summary>
        /// Projects each column onto an EMObject with the keys Property, DisplayName and
        /// IsReturnAsBigInt, keeping the list order. Reading Property here can trigger binding
        /// parsing.
        /// </summary>
        public static List<EMObject> ToEMObjectList(List<ColumnInfo> columnsList)
        {
            using (Tracer tracer = new Tracer("ToEMObjectList"))
            {
                List<EMObject> cols = new List<EMObject>();
                foreach (ColumnInfo col in columnsList)
                {
                    EMObject emo = new EMObject();
                    emo.Add("Property", col.Property);
                    emo.Add("DisplayName", col.DisplayName);
                    emo.Add("IsReturnAsBigInt", col.IsReturnAsBigInt);
                    cols.Add(emo);
                }
                return cols;
            }
        }

        /// <summary>
        /// Derives property from displayMemberBinding. For converter or MultiBinding bindings it
        /// also installs a CustomConfiguration and turns grouping off. Brace bindings try the Path
        /// pattern first and use the general pattern only while no property is known; other binding
        /// text is left alone.
        /// </summary>
        void ParsePropertyNameFromBinding()
        {
            if (String.IsNullOrEmpty(displayMemberBinding))
            {
                return;
            }
            // This check keeps repeated calls from the Property getter and setter from rebuilding
            // the MultiBinding configuration.
            if (CustomConfiguration != null && displayMemberBinding.StartsWith("<MultiBinding"))
            {
                // already parsed
                return;
            }
            if (displayMemberBinding.StartsWith("{"))
            {
                Match result = Regex.Match(displayMemberBinding, Regex_WPFBindingWithPath);
                if (result.Success)
                {
                    property = result.Groups["propName"].Value;
                }
                else
                {
                    result = Regex.Match(displayMemberBinding, Regex_WPFBinding);
                    if (result.Success && String.IsNullOrEmpty(property))
                    {
                        property = result.Groups["propName"].Value;
                    }
                }
                // For converter bindings the Path found above is handed to
                // MultiValueCustomColumnConfiguration, and the field actually fetched becomes its
                // PropertyToRetrieve.
                if (displayMemberBinding.Contains("MultiValueIDataItemConverter"))
                {
                    var customColumnConfiguration = new MultiValueCustomColumnConfiguration(property, displayMemberBinding);
                    this.CustomConfiguration = customColumnConfiguration;
                    this.property = customColumnConfiguration.PropertyToRetrieve;
                    this.AllowGrouping = false;
                }
                return;
            }
            // MultiBinding XML leaves property as it was; only the custom configuration is
            // created.
            if (CustomConfiguration == null && displayMemberBinding.StartsWith("<MultiBinding"))
            {
                var customColumnConfiguration = new MultiBindingCustomColumnConfiguration(displayMemberBinding);
                this.CustomConfiguration = customColumnConfiguration;
                this.AllowGrouping = false;
                return;
            }
        }

        /// <summary>
        /// Tries, in order, a class icon image, the SLA TextBlock converters, a plain TextBlock
        /// binding, an SLA icon inside a Grid and a parent work item link inside a DockPanel. The
        /// first match configures the column and returns. Every recognised case needs a
        /// DataTemplate root with exactly one child node.
        /// </summary>
        void ParseCellTemplate()
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Parse cell template:\r\n{0}", CellTemplate);
                if (String.IsNullOrEmpty(CellTemplate))
                {
                    return;
                }
                XDocument xCellTemplate = XDocument.Parse(CellTemplate);
                if (xCellTemplate.Root.Name.LocalName == "DataTemplate")
                {
                    // Matches an Image either as the template's only child or as the first child
                    // of that child.
                    if (xCellTemplate.Root.Nodes().Count() == 1 &&
                        xCellTemplate.Root.FirstNode is XElement &&
                           (
                                (xCellTemplate.Root.FirstNode as XElement).Name.LocalName == "Image" ||
                                ((xCellTemplate.Root.FirstNode as XElement).FirstNode is XElement && ((xCellTemplate.Root.FirstNode as XElement).FirstNode as XElement).Name.LocalName == "Image")
                           )
                    )
                    {
                        // Picks the Image from whichever of the two positions the condition above
                        // matched.
                        XElement imageElement = (xCellTemplate.Root.FirstNode as XElement).Name.LocalName == "Image" ? (xCellTemplate.Root.FirstNode as XElement) : (xCellTemplate.Root.FirstNode as XElement).FirstNode as XElement;
                        if (imageElement.Attribute(XName.Get("Source")) != null)
                        {
                            string source = imageElement.Attribute(XName.Get("Source")).Value;
                            tracer.WriteTrace(LogTraceLevel.Info, "Parse image source: {0}", source);
                            Match result = Regex.Match(source, Regex_WPFBindingWithPath);
                            if (result.Success)
                            {
                                string propertyName = result.Groups["propName"].Value;
                                // Only the class image binding is converted here; another image
                                // path falls through to the checks below.
                                if (propertyName == @"$Class$.Image")
                                {
                                    // This is a HTML column with the class icon
                                    ColumnTemplate = "<i itx-objecticon=\"dataItem\"></i>";
                                    // Fixed width of 60, with filtering, sorting and grouping
                                    // turned off.
                                    Width = 60;
                                    ExactWidth = true;
                                    AllowFilter = false;
                                    AllowSorting = false;
                                    AllowGrouping = false;
                                    return;
                                }
                            }
                        }
                    }
                    if (xCellTemplate.Root.Nodes().Count() == 1 && xCellTemplate.Root.FirstNode is XElement && (xCellTemplate.Root.FirstNode as XElement).Name.LocalName == "TextBlock")
                    {
                        XElement textBlock = (xCellTemplate.Root.FirstNode as XElement);
                        XAttribute textAttribute = textBlock.Attribute(XName.Get("Text"));
                        if (textAttribute != null)
                        {
                            // Both SLA converter forms are handled alike. With
                            // Path=Problem.ResolutionSLAInstance, the column filters as
                            // slatargettime, fetches Problem.ResolutionSLAInstance, sorts by
                            // Problem.ResolutionSLAInstance.TargetEndDate.Value and sets
                            // SkipGridParsing.
                            if (textAttribute.Value.Contains("SLATargetTimeConverter"))
                            {
                                Match result = Regex.Match(textAttribute.Value, Regex_WPFBindingWithPath);
                                if (result.Success)
                                {
                                    string property = result.Groups["propName"].Value;
                                    ColumnFilter = "slatargettime:'TargetEndDate'";
                                    PropertyToRetrieve = property;
                                    Property = property ?? "";
                                    SortingProperty = property + ".TargetEndDate.Value";
                                    this.AllowGrouping = false;
                                    this.SkipGridParsing = true;
                                    return;
                                }
                            }
                            if (textAttribute.Value.Contains("SLATargetEndDateBinding"))
                            {
                                /*
                                 DisplayMemberBinding="{Binding Converter={StaticResource SLATargetEndDateBinding}, ConverterParameter='Problem.ResolutionSLAInstance'}" SortMemberPath="m_Problem.ResolutionSLAInstance.TargetEndDate" />
                                 */
                                Match result = Regex.Match(textAttribute.Value, Regex_WPFBindingWithPath);
                                if (result.Success)
                                {
                                    string property = result.Groups["propName"].Value;
                                    ColumnFilter = "slatargettime:'TargetEndDate'";
                                    PropertyToRetrieve = property;
                                    Property = property ?? "";
                                    SortingProperty = property + ".TargetEndDate.Value";
                                    this.AllowGrouping = false;
                                    this.SkipGridParsing = true;
                                    return;
                                }
                            }
                            // Any other TextBlock whose Text holds a Path binding simply binds the
                            // column to that path.
                            if (!String.IsNullOrEmpty(textAttribute.Value))
                            {
                                Match result = Regex.Match(textAttribute.Value, Regex_WPFBindingWithPath);
                                if (result.Success)
                                {
                                    string property = result.Groups["propName"].Value;
                                    Property = property;
                                    PropertyToRetrieve = property;
                                    return;
                                }
                            }
                        }
                    }
                    if (xCellTemplate.Root.Nodes().Count() == 1 && xCellTemplate.Root.FirstNode is XElement)
                    {
                        var theRoot = xCellTemplate.Root.FirstNode as XElement;
                        if (theRoot.Name.LocalName == "Grid")
                        {
                            /*
                              <DataGridTemplateColumn.CellTemplate>
                                <DataTemplate>
                                  <Grid ToolTipService.ToolTip="SLA">
                                    <Image Source="{Binding Path=$Context/Path[Relationship='Incident.ResolutionSLAInstance']/TargetEndDate$,Converter={StaticResource SLAStatusImageConverter},Mode=OneWay}" Width="16" Height="16" HorizontalAlignment="Left" />
                                  </Grid>
                                </DataTemplate>
                              </DataGridTemplateColumn.CellTemplate>
                            */
                            if (theRoot.ToString().Contains("SLAIconConverter") || theRoot.ToString().Contains("SLAStatusImageConverter"))
                            {
                                XElement imageElement = (xCellTemplate.Root.FirstNode as XElement);
                                imageElement = imageElement.Element(XName.Get("Image", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"));
                                if (imageElement != null)
                                {
                                    imageElement = imageElement.Element(XName.Get("Image.Source", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"));
                                    if (imageElement != null)
                                    {
                                        imageElement = imageElement.Element(XName.Get("Binding", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"));
                                        XAttribute a = imageElement.Attribute("Path");
                                        if (a != null)
                                        {
                                            /*
                                            Path=$Context/Path[Relationship='Incident.ResolutionSLAInstance']/TargetEndDate$
                                            */
                                            string prop = a.Value;
                                            // For a path P, the column shows an SLA icon and binds
                                            // Property to P.Status as an enum of the SLA instance
                                            // status list, while fetching P itself. Filtering,
                                            // sorting and grouping stay on.
                                            this.ColumnTemplate = $"<i itx-slaicon=\"dataItem\" itx-slaicon-property=\"{prop}\" uib-tooltip-html=\"slaPopup\" tooltip-class=\"sla-popup\" tooltip-is-open=\"toolTipOpen\" tooltip-placement=\"right\" tooltip-append-to-body=\"true\"></i>";
                                            this.Property = prop + ".Status";
                                            PropertyType = ManagementPackEntityPropertyTypes.@enum;
                                            // EnumProperty copies Property after the assignment.
                                            // If DisplayMemberBinding is already set, the setter's
                                            // re-parse may have replaced that value.
                                            EnumProperty = Property;
                                            Width = 60;
                                            EnumTypeId = Constants.Enum_SLAInstance_Status;
                                            ExactWidth = true;
                                            PropertyToRetrieve = prop;
                                            AllowFilter = true;
                                            AllowSorting = true;
                                            AllowGrouping = true;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This case is recognised by text search only: the DockPanel markup must
                    // mention both ParentWorkItem and InstanceHyperLink.
                    if (xCellTemplate.Root.Nodes().Count() == 1 && xCellTemplate.Root.FirstNode is XElement && (xCellTemplate.Root.FirstNode as XElement).Name.LocalName == "DockPanel" && (xCellTemplate.Root.FirstNode as XElement).ToString().Contains("ParentWorkItem") && (xCellTemplate.Root.FirstNode as XElement).ToString().Contains("InstanceHyperLink"))
                    {
                        // Links to the parent work item's form by its $Id$ while displaying its
                        // Id. The column fetches ParentWorkItem and binds to ParentWorkItem.Id.
                        ColumnTemplate = "<a ui-sref=\"analyst.openForm({ instanceId: dataItem.ParentWorkItem.$Id$.Value, viewId: $parent.viewId  })\" target=\"_blank\" >{{dataItem.ParentWorkItem.Id.Value}}</a>";
                        Property = "ParentWorkItem.Id";
                        PropertyToRetrieve = "ParentWorkItem";
                        return;
                    }
                }
                tracer.WriteTrace(LogTraceLevel.Info, "Unable to parse cell template, so this column will be supported to show any data", CellTemplate);
                // Reached for roots other than DataTemplate and for every template that no case
                // above returned for; RenderField then becomes false.
                PortalNotSupported = true;
            }
        }

        public bool Equals(ColumnInfo other)
        {
            // other must not be null, and Property must resolve to a non-null value, or a
            // NullReferenceException results.
            return Property.Equals(other.Property) && Name.Equals(other.Name);
        }

        /// <summary>
        /// Maps only string, DateTime, Guid, bool, decimal, double and int; null and every other
        /// type, such as long, become string.
        /// </summary>
        public static ManagementPackEntityPropertyTypes GetColumnType(Type clrType)
        {
            if (clrType == null || clrType == typeof(string))
            {
                return ManagementPackEntityPropertyTypes.@string;
            }
            else if (clrType == typeof(DateTime))
            {
                return ManagementPackEntityPropertyTypes.datetime;
            }
            else if (clrType == typeof(Guid))
            {
                return ManagementPackEntityPropertyTypes.guid;
            }
            else if (clrType == typeof(bool))
            {
                return ManagementPackEntityPropertyTypes.@bool;
            }
            else if (clrType == typeof(decimal))
            {
                return ManagementPackEntityPropertyTypes.@decimal;
            }
            else if (clrType == typeof(double))
            {
                return ManagementPackEntityPropertyTypes.@double;
            }
            else if (clrType == typeof(int))
            {
                return ManagementPackEntityPropertyTypes.@int;
            }
            else
            {
                return ManagementPackEntityPropertyTypes.@string;
            }
        }
    }

    /// <summary>
    /// Configuration of a work item calendar view. The constructor parses it once, after confirming
    /// that ViewTypeName matches _ViewTypeName exactly.
    /// </summary>
    public class WorkItemCalendarConfiguration
    {
        public const string _ViewTypeName = "obsalin.WorkItemCalendarViewType";
        SCSMViewParser parser;

        public CalendarMode CalendarMode { get; private set; }

        /// <summary>
        /// These defaults apply unless the configuration supplies both a start and an end property.
        /// </summary>
        public string StarDateProperty { get; private set; } = "ScheduledStartDate";
        public string EndDateProperty { get; private set; } = "ScheduledEndDate";
        public string QueryCriteria { get; private set; }

        public WorkItemCalendarConfiguration(SCSMViewParser parser)
        {
            using (Tracer tracer = new Tracer())
            {
                if (parser.ViewTypeName != _ViewTypeName)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Wrong view type: " + parser.ViewTypeName);
                    throw new ArgumentOutOfRangeException("ViewTypeName", "Unexpected view type for the Work Item Calendar: " + parser.ViewTypeName);
                }
                this.parser = parser;
                ParseConfiguration();
            }
        }

        public void ParseConfiguration()
        {
            //  <ViewDefaults Xmlns="http://Microsoft.EnterpriseManagement.Core.Desktop.Views/">
            //    <Mode>Month</Mode>
            //    <StartDateProperty>ScheduledStartDate</StartDateProperty>
            //    <EndDateProperty>ScheduledEndDate</EndDateProperty>
            //    <QueryCriteria Xmlns="http://tempuri.org/Criteria.xsd">
            //      <Criteria Xmlns="http://Microsoft.EnterpriseManagement.Core.Criteria/">
            //        <Expression>
            //          <SimpleExpression>
            //            <ValueExpressionLeft>
            //              <Property>$Context/Property[Type='WorkItem!System.WorkItem.Activity']/Status$</Property>
            //            </ValueExpressionLeft>
            //            <Operator>Equal</Operator>
            //            <ValueExpressionRight>
            //              <Value>3c8afa64-320d-2b41-1722-c030dad36eb5</Value>
            //            </ValueExpressionRight>
            //          </SimpleExpression>
            //        </Expression>
            //      </Criteria>
            //    </QueryCriteria>
            //  </ViewDefaults>
            XDocument xConfiguration = XDocument.Parse(parser.Configuration);

            // Root children are looked up without a namespace. Mode must be an exact CalendarMode
            // name, since Enum.Parse is case sensitive and throws on unknown values, and a missing
            // Mode gives Month.
            XElement elementCalendarMode = xConfiguration.Root.Element(XName.Get("Mode"));
            if (elementCalendarMode != null)
            {
                CalendarMode = (CalendarMode)Enum.Parse(typeof(CalendarMode), elementCalendarMode.Value);
            }
            else
            {
                CalendarMode = CalendarMode.Month;
            }
            XElement elementStartDateProperty = xConfiguration.Root.Element(XName.Get("StartDateProperty"));
            XElement elementEndDateProperty = xConfiguration.Root.Element(XName.Get("EndDateProperty"));
            // Both names must be present and non-empty to replace the defaults, so supplying only
            // StartDateProperty keeps ScheduledStartDate and ScheduledEndDate.
            if (elementStartDateProperty != null && elementEndDateProperty != null && !String.IsNullOrEmpty(elementStartDateProperty.Value) && !String.IsNullOrEmpty(elementEndDateProperty.Value))
            {
                StarDateProperty = elementStartDateProperty.Value;
                EndDateProperty = elementEndDateProperty.Value;
            }
            XElement elementQueryCriteria = xConfiguration.Root.Element(XName.Get("QueryCriteria", "http://tempuri.org/Criteria.xsd"));
            if (elementQueryCriteria != null)
            {
                // Stores the whole QueryCriteria element, wrapper included, as XML text; without
                // it, QueryCriteria stays null.
                QueryCriteria = elementQueryCriteria.ToString();
            }
        }
    }

    /// <summary>
    /// Result wrapper pairing a list of items with a count. Count is stored as given and is not
    /// derived from Items.
    /// </summary>
    public class ejDataModel<T> where T : class
    {
        public int Count { get; set; }
        public List<T> Items { get; set; }
        public string DebugOutput { get; set; }

        public ejDataModel(List<T> items, int count)
        {
            this.Items = items;
            this.Count = count;
        }
    }
}
