/*
 * Generates the column definitions of a client-side grid from a parsed view. The element becomes a
 * div marked e-columns and ng-non-bindable. Each entry of ParserInstance.Columns becomes a nested
 * e-column div whose attributes carry the header text, width, sorting, grouping, data type, filter
 * options and bound field, followed by the cell markup. Process walks the columns in order and
 * hands cell rendering to RenderColumnContent, which delegates the bound spans to
 * RenderColumnSpan. Two flags carried across the loop mark at most one column whose cell is
 * wrapped in a link that opens the row's item. Process also rewrites ColumnTemplate and Property
 * on the column objects it reads, so those changes remain on the parser instance after rendering.
 */
namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.EnterpriseManagement.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Models;
    using Models.MVC;
    using Models.SDK;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;

    [HtmlTargetElement("itx-gridcolumns")]
    public class GridColumnsTagHelper : TagHelper
    {
        private IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Resolved through the accessor in the constructor and used only for the localized link
        /// text in RenderColumnSpan.
        /// </summary>
        private ISdkService sdkService;

        /// <summary>
        /// Default row variable in bindings. RenderColumnSpan falls back to it when no local prefix
        /// is passed.
        /// </summary>
        private const string bindingPrefix = "dataItem";

        /// <summary>
        /// Must be set before Process runs, because Process reads Columns and AllTypeProjections
        /// without a null check.
        /// </summary>
        public SCSMViewParser ParserInstance { get; set; }

        /// <summary>
        /// Selects the link target and the status icon directive. Any value other than Admin or
        /// EndUser gets neither link variant.
        /// </summary>
        public ViewModeEnum ViewMode { get; set; }

        /// <summary>
        /// Zero renders every column. A positive N renders only the first N columns, and the width
        /// total is computed over those N alone.
        /// </summary>
        public int ColumnsShowcount { get; set; }

        public GridColumnsTagHelper(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            sdkService = this.httpContextAccessor.GetService<ISdkService>();
        }

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // Blocks on the child content so that it can be appended after all generated columns.
            var childContent = output.GetChildContentAsync().Result;
            output.TagName = "div";
            output.Attributes.Add(new TagHelperAttribute("e-columns"));
            output.Attributes.Add(new TagHelperAttribute("ng-non-bindable"));


            // first becomes true once the link column has been handled. hasEnumColumn becomes true
            // at the first column typed as string and stays true for every later column.
            var first = false;
            var hasEnumColumn = false;
            // A column without a positive width counts as 50. For widths 100, 0 and 150 the total
            // is 100 + 50 + 150 = 300. That 50 affects only the percentages of the other columns,
            // since a zero-width column emits no e-width.
            var totalWidth = ColumnsShowcount == 0 ? ParserInstance.Columns.Sum(c => c.Width > 0 ? c.Width : 50) : ParserInstance.Columns.Take(ColumnsShowcount).Sum(c => c.Width > 0 ? c.Width : 50);
            
            for (int i = 0; i < ParserInstance.Columns.Count; i++)
            {
                var column = ParserInstance.Columns[i];

                var renderField = false;

                // Matches one digit in square brackets, such as "[0]".
                Regex guidFromPathRegEx = new Regex(@"\[\d\]");

                var guidFromPath = guidFromPathRegEx.Match(column.Property);

                // An indexed path without a template binds through the index while keeping a flat
                // property. "Owner[0].Name" gets a span bound to dataItem.Owner[0].Name.Value, and
                // Property becomes "Owner.Name".
                if (string.IsNullOrEmpty(column.ColumnTemplate) && guidFromPath.Success)
                {
                    column.ColumnTemplate = $"<span ng-bind=\"dataItem.{column.Property}.Value\"></span>";
                    column.Property = guidFromPathRegEx.Replace(column.Property, "");

                }

                // Runs after the indexed-path step and replaces any template, including a
                // configured one. "Owner/Name" binds dataItem.Owner[0].Name.Value and becomes
                // Property "Owner.Name".
                if (column.Property.IndexOf("/") >= 0)
                {
                    column.ColumnTemplate = $"<span ng-bind=\"dataItem.{column.Property.Replace("/", "[0].")}.Value\"></span>";
                    column.Property = ($"{column.Property.Replace("/", ".")}");
                }

                //We want to intercept the filter behavior for datetime columns now
                var columnFilterable = column.AllowFilter;

                // HtmlEncode returns null for a null name, and the empty check below covers that
                // case.
                var displayName = HttpUtility.HtmlEncode(column.DisplayName);
                if (!string.IsNullOrEmpty(displayName))
                {
                    // Both slash kinds are replaced after HTML encoding, so the header text
                    // carries no raw slash or backslash from the name. Apostrophes are then
                    // escaped for the quoted client expression.
                    displayName = displayName.Replace("/", "&#x2F;").Replace("\\", "&#x2F;");
                    displayName = displayName.Replace("&#39;", "\\&#39;");
                }

                output.Content.AppendHtml($"<div e-column ");
                //Angular removes empty attributes, so if no display name we add a blank space
                if (string.IsNullOrEmpty(displayName))
                {
                    output.Content.AppendHtml("e-headertext=\" \"");
                }
                else
                {
                    // The encoded name is wrapped in single quotes so the attribute holds a quoted
                    // string expression.
                    output.Content.AppendHtml("e-headertext=\"'" + displayName + "'\"");
                }
                if (column.SkipGridParsing)
                {
                    output.Content.AppendHtml($"e-skiparsing=\"true\"");
                }
                if (!string.IsNullOrEmpty(column.ColumnFilter))
                {
                    output.Content.AppendHtml($"e-cellFilter=\"{column.ColumnFilter}\"");
                }
                if (column.Width > 0)
                {
                    // ExactWidth emits pixels. Otherwise the share of totalWidth is truncated to a
                    // whole percent: 100 of 300 gives 33.33, emitted as "33%".
                    if (column.ExactWidth)
                    {
                        output.Content.AppendHtml($" e-width=\"{column.Width}px\"");
                    }
                    else
                    {
                        output.Content.AppendHtml($" e-width=\"{(int)((double)column.Width / (double)totalWidth * 100.0)}%\"");
                    }
                }
                if (column.SortIndex >= 0)
                {
                    // Only the exact text "Descending" maps to desc, and every other value maps to
                    // asc. SortIndex 2 with Descending emits "{ priority: 2, direction: 'desc' }".
                    output.Content.AppendHtml($" e-sort=\"{{ priority: {column.SortIndex}, direction: '{(column.SortDirection == "Descending" ? "desc" : "asc")}' }}\"");
                }
                
                if (!column.AllowSorting)
                {
                    output.Content.AppendHtml($" e-allowsorting=\"false\"");
                }
                // Datetime columns are never groupable, whatever AllowGrouping says.
                if (!column.AllowGrouping || column.PropertyType == ManagementPackEntityPropertyTypes.datetime)
                {
                    output.Content.AppendHtml($" e-enable-grouping=\"false\"");
                }
                else
                {
                    output.Content.AppendHtml($" e-enable-grouping=\"true\"");
                }

                if (!string.IsNullOrEmpty(column.SortingProperty))
                {
                    output.Content.AppendHtml(" e-sorting-property=\"" + column.SortingProperty + "\"");
                }

                //Configure Column type and filter options
                var columnScsmType = "string";
                // Types that no case changes keep the default "string" type.
                switch (column.PropertyType)
                {
                    case ManagementPackEntityPropertyTypes.@string:
                        // Only string-typed columns set this flag. Once set, the next column that
                        // reaches cell rendering becomes the link column.
                        hasEnumColumn = true;
                        break;
                    case ManagementPackEntityPropertyTypes.@int:
                        columnScsmType = "number";
                        break;
                    case ManagementPackEntityPropertyTypes.@decimal:
                        columnScsmType = "number";
                        break;
                    case ManagementPackEntityPropertyTypes.@double:
                        columnScsmType = "number";
                        break;
                    case ManagementPackEntityPropertyTypes.datetime:
                        columnScsmType = "datetime";
                        // Datetime columns always lose the standard filter here.
                        columnFilterable = false;
                        break;
                    case ManagementPackEntityPropertyTypes.guid:
                        columnScsmType = "guid";
                        break;
                    case ManagementPackEntityPropertyTypes.@bool:
                        columnScsmType = "boolean";
                        if (columnFilterable)
                        {
                            output.Content.AppendHtml($" e-filter-select-bool=\"true\"");
                        }
                        break;
                    case ManagementPackEntityPropertyTypes.@enum:
                        columnScsmType = "guid";
                        // For multi-binding columns the enum filter list is built further down
                        // from all type projections, not from a single EnumTypeId.
                        if (columnFilterable && !(column.CustomConfiguration is MultiBindingCustomColumnConfiguration))
                        {
                            if (column.EnumTypeId != Guid.Empty)
                            {
                                output.Content.AppendHtml($" e-filter-select-enum=\"{column.EnumTypeId}\"");
                            }
                            else
                            {
                                //Disable the filter in all cases in which we can't find the ScsmProperty
                                columnFilterable = false;
                            }
                        }
                        
                        break;
                    case ManagementPackEntityPropertyTypes.richtext:
                        columnScsmType = "string";
                        break;
                    case ManagementPackEntityPropertyTypes.binary:
                        columnScsmType = "string";
                        columnFilterable = false;
                        break;
                    default:
                        break;
                }

                // Runs only if the type switch left filtering enabled.
                if (columnFilterable)
                {
                    var multiColumn = column.CustomConfiguration as MultiBindingCustomColumnConfiguration;
                    if (multiColumn != null)
                    {
                        List<string> enums = new List<string>();

                        // For each projection, the first inner column whose EnumProperty exists on
                        // the target type with an enum type contributes that enum's id. The break
                        // limits each projection to one id.
                        foreach (var projection in ParserInstance.AllTypeProjections)
                        {
                            foreach (var innerColumn in multiColumn.Properties)
                            {
                                if (!string.IsNullOrEmpty(innerColumn.EnumProperty) &&
                                    projection.TargetType.ContainsProperty(innerColumn.EnumProperty) &&
                                    projection.TargetType[innerColumn.EnumProperty].EnumType != null)
                                {
                                    enums.Add(projection.TargetType[innerColumn.EnumProperty].EnumType.Id.ToString());
                                    break;
                                }
                            }
                        }

                        // The joined list is emitted only when every inner column is an enum.
                        // Duplicates are removed first, so two projections sharing one enum give a
                        // single id.
                        if (multiColumn.Properties.All(p => p.PropertyType == ManagementPackEntityPropertyTypes.@enum))
                        {
                            output.Content.AppendHtml($" e-filter-select-enum=\"{string.Join("|", enums.Distinct())}\"");
                        }

                        // Filtering is turned off afterwards when every inner property starts with
                        // "Priority", even if an enum list was already emitted.
                        if (multiColumn.Properties.All(p => p.Property.StartsWith("Priority")))
                        {
                            columnFilterable = false;
                        }
                    }
                }

                output.Content.AppendHtml($" e-type=\"{columnScsmType}\"");

                if (!columnFilterable)
                {
                    output.Content.AppendHtml($"  e-enable-filtering=\"false\"");
                }

                var mc = column.CustomConfiguration as MultiBindingCustomColumnConfiguration;
                if (mc != null)
                {
                    List<ColumnInfo> innerColumns = mc.Properties;
                    // Inner columns are grouped by their bound name: EnumProperty for enums,
                    // Property otherwise. Each name is emitted once with ".Value", joined by ";".
                    // For an enum "Status" plus a string "Title" this gives
                    // "Status.Value;Title.Value".
                    output.Content.AppendHtml($" e-multifield=\"{string.Join(";", innerColumns.GroupBy(p => p.PropertyType == ManagementPackEntityPropertyTypes.@enum ? p.EnumProperty : p.Property).Select(gr => (gr.First().PropertyType == ManagementPackEntityPropertyTypes.@enum ? gr.First().EnumProperty : gr.First().Property) + ".Value").ToArray())}\"");
                    output.Content.AppendHtml($" e-columnname=\"{column.Name}\"");
                }

                // Stays empty when the column does not render a field. The later fallback spans
                // still interpolate it.
                var renderProperty = "";

                //Configure column html field
                if (column.RenderField && !renderField)
                {
                    // Paths containing $Class$, filtered columns and multi-binding columns bind
                    // the raw Property. All others bind Property, or EnumProperty for enums, with
                    // ".Value" appended.
                    if (column.Property.Contains("$Class$.") || !string.IsNullOrEmpty(column.ColumnFilter) || column.CustomConfiguration is MultiBindingCustomColumnConfiguration)
                    {
                        renderProperty = column.Property;
                    }
                    else
                    {
                        string prop = column.PropertyType == ManagementPackEntityPropertyTypes.@enum ? column.EnumProperty : column.Property;

                        renderProperty = prop + ".Value";

                    }

                    if (column.PropertyType == ManagementPackEntityPropertyTypes.@enum)
                    {
                        output.Content.AppendHtml($" e-enum=\"{column.EnumTypeId}\"");
                    }

                    output.Content.AppendHtml($" e-field=\"{renderProperty}\"");
                }


                //Start Angular Binding
                output.Content.AppendHtml(">");

                //We use HTML template
                if (!string.IsNullOrEmpty(column.HtmlTemplate))
                {
                    // The custom HTML template is emitted as written, apart from the wrappers
                    // added around it.
                    StringBuilder sb = new StringBuilder();

                    sb.AppendLine(column.HtmlTemplate);
                    // The anchor is inserted at position 0 first, and the cell div is inserted at
                    // 0 afterwards, so the div ends up outside the anchor.
                    if (hasEnumColumn && !first)
                    {
                        if (ViewMode == ViewModeEnum.Admin)
                        {
                            sb.Insert(0, @"<a ng-if=""dataItem.$Id$.Value"" ng-click=""$parent.openForm(dataItem.$Id$.Value, $event)"" ui-sref=""analyst.openForm({ instanceId: dataItem.$Id$.Value, viewId: parent().viewId, folderId: parent().parentFolderId, siblingViews: parent().siblingViews})"" class=""test"">");
                        }

                        if (ViewMode == ViewModeEnum.EndUser)
                        {
                            sb.Insert(0, @"<a ng-if=""dataItem.$Id$.Value"" ui-sref=""requestDetails({ instanceId: dataItem.$Id$.Value, viewId: parent().viewId, folderId: parent().folderId, subfolderId: parent().subfolderId })"" class=""test"" >");
                        }

                        // The anchor is closed and first is set even when ViewMode is neither
                        // Admin nor EndUser, so no later column becomes the link column.
                        sb.AppendLine("</a>");
                        first = true;
                    }
                    
                    sb.Insert(0, @"<div class=""ui-grid-cell-contents"">" + "\r\n");
                    sb.AppendLine("</div>");
                    output.Content.AppendHtml(sb.ToString());
                    
                }
                else if (!column.PortalNotSupported) //We try to inline custom templates and data binding, if not we use the "standard" span based one
                {
                    // Opens the cell div and the link for the link column. Both are closed at the
                    // end of this branch, together with a fallback span for rows without an $Id$.
                    if (hasEnumColumn && !first)
                    {
                        output.Content.AppendHtml(@"<div class=""ui-grid-cell-contents"">");

                        if (ViewMode == ViewModeEnum.Admin)
                        {
                            output.Content.AppendHtml(@"<a ng-if=""dataItem.$Id$.Value"" ng-click=""$parent.openForm(dataItem.$Id$.Value, $event)"" ui-sref=""analyst.openForm({ instanceId: dataItem.$Id$.Value, viewId: parent().viewId, folderId: parent().parentFolderId, siblingViews: parent().siblingViews})"" class=""test"">");
                        }

                        if (ViewMode == ViewModeEnum.EndUser) {
                            output.Content.AppendHtml(@"<a ng-if=""dataItem.$Id$.Value"" ui-sref=""requestDetails({ instanceId: dataItem.$Id$.Value, viewId: parent().viewId, folderId: parent().folderId, subfolderId: parent().subfolderId })"" class=""test"" >");
                        }
                    }

                    MultiBindingCustomColumnConfiguration mb = column.CustomConfiguration as MultiBindingCustomColumnConfiguration;
                    // Shows a plain fallback span for rows without an $Id$. Each inner column is
                    // then rendered as a sub-column: with a span, without its own wrapper, and
                    // bound from dataItem.
                    if (mb != null)
                    {
                        // The link column already opened its cell div above, so only non-link
                        // columns open one here.
                        if (!(hasEnumColumn && !first))
                        {
                            output.Content.AppendHtml(@"<div class=""ui-grid-cell-contents"">");
                        }
                        output.Content.AppendHtml($@"<span ng-if=""!dataItem.$Id$.Value"" >{{dataItem.{renderProperty}}}</span>");

                        List<string> properties = new List<string>();

                        foreach (var innerColumn in mb.Properties)
                        {
                            RenderColumnContent(innerColumn, output.Content, true, true, false);
                            properties.Add(innerColumn.PropertyType == ManagementPackEntityPropertyTypes.@enum ? innerColumn.EnumProperty : innerColumn.Property);
                        }

                        if (!(hasEnumColumn && !first))
                        {
                            output.Content.AppendHtml("</div>");
                        }
                    }
                    else
                    {
                        // A span is forced for the link column and in EndUser mode. The wrapper is
                        // requested only when this is not the link column, because the link
                        // column's cell div is already open.
                        RenderColumnContent(column, output.Content, ((hasEnumColumn && !first) || ViewMode == ViewModeEnum.EndUser), false, (!hasEnumColumn ? true : first));
                    }

                    if (hasEnumColumn && !first)
                    {
                        output.Content.AppendHtml(@"</a><span ng-if=""!dataItem.$Id$.Value"">{{dataItem." + renderProperty + "}}</span></div>");
                        first = true;
                    }
                }

                
                //End Angular Binding
                output.Content.AppendHtml($"</div>");

                // Stops the loop after the requested count. With ColumnsShowcount 3, the break
                // comes after index 2.
                if (ColumnsShowcount > 0 && ColumnsShowcount <= (i + 1))
                {
                    break;
                }
            }
            
            // Child content is placed after every generated column.
            output.Content.AppendHtml(childContent);

        }

        

        /// <summary>
        /// Builds one cell's markup and appends it to Content. A ColumnTemplate is used verbatim.
        /// Otherwise, a multi-value configuration repeats a span for each entry, and all remaining
        /// columns get a single span from RenderColumnSpan. The cell div wrapper is added at the
        /// front and back only when the chosen path sets mustRenderWrapper.
        /// </summary>
        void RenderColumnContent(ColumnInfo column, TagHelperContent Content, bool renderSpan, bool isSubColumn, bool renderWrapper)
        {
            StringBuilder templateBuilder = new StringBuilder();

            bool mustRenderWrapper = false;

            var propName = column.PropertyType == ManagementPackEntityPropertyTypes.@enum ? column.EnumProperty : column.Property;

            if (string.IsNullOrEmpty(column.ColumnTemplate))
            {
                if (column.CustomConfiguration is MultiValueCustomColumnConfiguration)
                {
                    var mvColumn = (MultiValueCustomColumnConfiguration)column.CustomConfiguration;
                    // Strips the container prefix so each item binds relative to mv. With
                    // PropertyName "Affected", "Affected.DisplayName" becomes "DisplayName", bound
                    // as mv.DisplayName.
                    propName = propName.Replace(mvColumn.PropertyName + ".", "");
                    templateBuilder.AppendLine("<div itx-multivaluecolumn=\"dataItem\" itx-multivaluecolumn-path=\"" + mvColumn.PropertyToRetrieve + "\">");
                    templateBuilder.AppendLine("<span ng-repeat=\"mv in mvs\">");
                    templateBuilder.AppendLine("<span ng-if=\"$index > 0\">;&nbsp;</span>");
                    RenderColumnSpan("mv", propName, column, templateBuilder, renderWrapper, true, true, out mustRenderWrapper);
                    templateBuilder.AppendLine("</span>");
                    templateBuilder.AppendLine("</div>");
                    // Overrides the value returned by RenderColumnSpan, so the wrapper here
                    // depends only on renderWrapper.
                    mustRenderWrapper = renderWrapper;
                }
                else
                {
                    // Sub-columns pass "dataItem" explicitly, and null falls back to the same
                    // prefix inside RenderColumnSpan.
                    RenderColumnSpan(isSubColumn ? bindingPrefix : null, propName, column, templateBuilder, renderWrapper, renderSpan, isSubColumn, out mustRenderWrapper);
                }
                
            }
            else
            {
                templateBuilder.AppendLine(column.ColumnTemplate);
                mustRenderWrapper = renderWrapper;
            }

            if (mustRenderWrapper)
            {
                templateBuilder.Insert(0,@"<div class=""ui-grid-cell-contents"">");
                templateBuilder.AppendLine("</div>");
            }




            Content.AppendHtml(templateBuilder.ToString());
        }

        /// <summary>
        /// Writes the bound span for one property into htmlBuilder and reports through
        /// mustRenderWrapper whether the caller should wrap it. The value is read through the
        /// column filter if one is set, otherwise through ".Value". For propName "Title", this
        /// gives "dataItem.Title.Value" without a filter and "dataItem.Title | date" with the
        /// filter "date".
        /// </summary>
        private void RenderColumnSpan(string localBindingPrefix, string propName, ColumnInfo column, StringBuilder htmlBuilder, bool renderWrapper, bool renderSpan, bool isMultiBindingColumn, out bool mustRenderWrapper)
        {
            var propString = string.IsNullOrEmpty(localBindingPrefix) ? $"{bindingPrefix}.{propName}" : $"{localBindingPrefix}.{propName}";
            var dataBindingString = propString;
            if (!string.IsNullOrEmpty(column.ColumnFilter))
            {
                dataBindingString += " | " + column.ColumnFilter;
            }
            else
            {
                dataBindingString += ".Value";
            }

            // For multi-binding columns with a non-generic property, the span shows only when the
            // value's Type equals the property's system type name. A null ScsmProperty makes the
            // comparison false, so no condition is added.
            var ngIfMultiValue = isMultiBindingColumn && column.ScsmProperty?.IsGeneric == false ? $" ng-if=\"{propString}.Type == '{column.ScsmProperty.Regular.SystemType.Name}'\" " : "";

            // Only the branches that emit markup set this to renderWrapper.
            mustRenderWrapper = false;

            switch (column.PropertyType)
            {
                case ManagementPackEntityPropertyTypes.datetime:
                    htmlBuilder.AppendLine($"<span {ngIfMultiValue} itx-datetime=\"{dataBindingString}\" itx-datatime-timeformat=\"short\"></span>");
                    mustRenderWrapper = renderWrapper;
                    break;
                case ManagementPackEntityPropertyTypes.@enum:
                    // The status icon always binds dataItem.Status, even when a different local
                    // prefix is in use. EndUser mode uses the squared icon directive.
                    if (propName == "Status")
                    {
                        var statusIconDirective = ViewMode == ViewModeEnum.EndUser ? "itx-statusicon-squared" : "itx-statusicon";
                        htmlBuilder.AppendLine($"<i {ngIfMultiValue} {statusIconDirective}=\"dataItem.{propName}\"></i><span ng-bind=\"{dataBindingString}\"></span>");
                    }
                    else
                    {
                        // The quadruple braces in the interpolated string produce Angular's double
                        // braces, for example {{dataItem.Impact.Value}}.
                        htmlBuilder.AppendLine($"<span {ngIfMultiValue} itx-enumicon=\"dataItem.{propName}\">{{{{{dataBindingString}}}}}</span>");
                    }
                    mustRenderWrapper = renderWrapper;
                    break;
                default:
                    // Paths containing $Class$ always get a span, even when renderSpan is false.
                    if (propName.Contains("$Class$."))
                    {
                        htmlBuilder.AppendLine("<span ng-bind=\"" + dataBindingString + "\"></span>");
                        mustRenderWrapper = renderWrapper;
                        break;
                    }
                    else if (renderSpan)
                    {
                        if (ViewMode != ViewModeEnum.EndUser || isMultiBindingColumn)
                        {
                            htmlBuilder.AppendLine($"<span {ngIfMultiValue} ng-bind=\"{dataBindingString}\"></span>");
                        }
                        else
                        {
                            // EndUser single columns bind as HTML through the itxParseUrl filter.
                            // The filter receives the localized LinkReplaceText with its square
                            // brackets removed.
                            htmlBuilder.AppendLine($"<span {ngIfMultiValue} ng-bind-html=\"{dataBindingString} | itxParseUrl: '{sdkService.GlobalLocalizer["LinkReplaceText"].Value.Replace("[", "").Replace("]", "")}'\"></span>");
                        }
                        mustRenderWrapper = renderWrapper;
                    }
                    break;
            }
        }

        
    }
}
