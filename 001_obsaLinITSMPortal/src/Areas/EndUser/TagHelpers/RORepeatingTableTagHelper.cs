/*
 * Wraps repeating-table questions in the markup of an AngularJS form. The first question of a
 * table opens a container with its title, add button, min/max validation messages and a
 * non-bindable holder for the question markup. The question whose ordinal equals
 * RepeatingTableLastQuestion closes that holder. It then adds a summary table with one ng-repeat
 * row per entry in the table's rt_ model and one cell per question shown in the summary. Pre and
 * post content must stay balanced: four divs opened here are closed in PostContent.
 */
using System;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.ComponentModel.DataAnnotations;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Linq;
using System.Web;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Areas.EndUser.TagHelpers
{

    [HtmlTargetElement("itx-repartingtable", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class RORepeatingTableTagHelper : TagHelper
    {
        private ISdkService sdkService;
        public RORepeatingTableTagHelper(ISdkService sdkService) {
            this.sdkService = sdkService;
        }

        [ViewContext]
        [HtmlAttributeNotBound]
        public ViewContext ViewContext { get; set; }

        [Required]
        public ROQuestion Question { get; set; }

        [Required]
        public ROPage Page { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output) {
            // An empty tag name drops the helper's own element, so only the pre content, child
            // content and post content are output.
            output.TagName = "";

            if (Question.IsRepeatingTable) {

                string divContent = "<div ";
                divContent += "class=\"itx-repeatingtable mb-3 row\" ";
                // The name and ng-model are keyed by RepeatingTableId, which the ordinal filter
                // below treats as the ordinal of the table's first question.
                divContent += $"name=\"rt_{Question.RepeatingTableId}\" ";
                divContent += $"ng-model=\"rt_{Question.RepeatingTableId}\" ";
                divContent += $"itx-repeatingtableid=\"{Question.Ordinal}\" ";
                // The title is HTML-encoded because it is user-configured text placed inside an
                // attribute value.
                divContent += "itx-repeatingtabletitle=\"" + HttpUtility.HtmlEncode(Question.RepeatingTableTitle) + "\" ";
                divContent += $"rt-maxappearance=\"{Question.RepeatingTableMaxAppearance}\" ";
                divContent += $"rt-minappearance=\"{Question.RepeatingTableMinAppearance}\" ";

                // Condition attributes are emitted only when the condition applies to the page.
                // They include an id and an ng-show bound to a scope flag named after that id.
                if (Question.ConditionIsUseForPage) {
                    divContent += $"itx-condition-mode=\"{Question.ConditionMode}\" ";
                    divContent += $"itx-condition-dependon=\"{Question.ConditionDependedQuestion:N}\" ";
                    divContent += $"itx-condition-operator=\"{Question.ConditionOperator}\" ";
                    divContent += "itx-condition-value=\"" + HttpUtility.HtmlEncode(Question.ConditionValue) + "\" ";
                    divContent += "itx-condition-qrcolumn=\"" + HttpUtility.HtmlEncode(Question.ConditionQueryResultColumn) + "\" ";
                    if (Question.ConditionOperator == DependOperators.ExternalScript)
                        divContent += $"itx-condition-externalscriptid=\"{Question.ConditionExternalScriptId:N}\" ";

                    // For example, a question id renders as rt_ followed by 32 hex digits and
                    // _div, and ng-show watches that name plus _show.
                    string divId = String.Format("rt_{0:N}_div", Question.Id);
                    divContent += "id=\"" + divId + "\" ";
                    divContent += "ng-show=\"" + divId + "_show\" ";
                }

                divContent += ">";

                output.PreContent.SetHtmlContent(divContent);
                output.PreContent.AppendHtml("<div class=\"col-xs-12 wrap-bl\">");
                output.PreContent.AppendHtml("<div>");
                output.PreContent.AppendHtml("<p class=\"create-order-main-item-title text-uppercase\">" + HttpUtility.HtmlEncode(Question.RepeatingTableTitle));
                output.PreContent.AppendHtml("</p>");
                // The required-field class marks the add control only when at least one row is
                // mandatory.
                output.PreContent.AppendHtml($"<div class=\"input-group input-group-rt {(Question.RepeatingTableMinAppearance > 0 ? "required-field" : "")}\"><input class=\"form-control\" type=\"type\" readonly required /><button type=\"button\" class=\"btn btn-rt\">{sdkService.GlobalLocalizer["EndUserRTAddButton"]}</button></div>");

                // The localized messages take the max or min count as their placeholder. They show
                // only when the page form reports that specific rt error.
                output.PreContent.AppendHtml($"<span class=\"error\" ng-show=\"requestForm.page{Page.PageNmbr}.rt_{Question.RepeatingTableId}.$invalid && requestForm.page{Page.PageNmbr}.rt_{Question.RepeatingTableId}.$error.rtMaxappearance\">{String.Format((string)sdkService.GlobalLocalizer["ValidationRTMaxappearance"], Question.RepeatingTableMaxAppearance)}</span>");
                output.PreContent.AppendHtml($"<span class=\"error\" ng-show=\"requestForm.page{Page.PageNmbr}.rt_{Question.RepeatingTableId}.$invalid && requestForm.page{Page.PageNmbr}.rt_{Question.RepeatingTableId}.$error.rtMinappearance\">{String.Format((string)sdkService.GlobalLocalizer["ValidationRTMinappearance"], Question.RepeatingTableMinAppearance)}</span>");


                // ng-non-bindable keeps AngularJS from compiling the question markup inside. This
                // div is the first one closed in PostContent.
                output.PreContent.AppendHtml($"<div id=\"repeatingTable{Question.Ordinal}\" ng-non-bindable>");
            }

            // A table with a single question both opens and closes within the same element.
            if (Question.IsInsideRepeatingTable && Question.RepeatingTableLastQuestion == Question.Ordinal) {

                // Closes the non-bindable holder and the untitled inner div. The col-xs-12 and
                // outer container divs stay open around the summary grid.
                output.PostContent.SetHtmlContent("</div>");
                output.PostContent.AppendHtml("</div>");
                output.PostContent.AppendHtml($"<div ng-show=\"rt_{Question.RepeatingTableId}.length > 0\" class=\"k-grid k-widget k-grid-display-block no-scrollbar\">");
                output.PostContent.AppendHtml("<div class=\"rtsummary k-grid-content k-auto-scrollable\">");
                output.PostContent.AppendHtml("<table class=\"table k-table-layout-auto\">");
                output.PostContent.AppendHtml("<tbody>");
                // Renders one row per entry in the table's model array, shown only when that array
                // is non-empty.
                output.PostContent.AppendHtml($"<tr ng-repeat=\"rtrow in rt_{Question.RepeatingTableId}\">");

                // Picks the table's questions by ordinal range. Example: RepeatingTableId 4 and a
                // last ordinal of 7 select ordinals 4 to 7, and only those flagged for the summary
                // get a cell.
                foreach (ROQuestion q in Page.Questions.Where(q => q.Ordinal >= Question.RepeatingTableId && q.Ordinal <= Question.Ordinal)) {
                    if (q.RepeatingTableShowInSummary) {
                        switch (q.ControlTypeEnum) {
                            case ROControlType.InsancePickerField:
                                // Instance picker answers are rendered through the itx-qrrtanswer
                                // directive instead of a plain binding.
                                output.PostContent.AppendHtml($"<td><span class=\"rtsummary-data\" itx-qrrtanswer=\"rtrow.f_{q.Id.ToString("N")}\"></span></td>");
                                break;
                            case ROControlType.ExternalQuery:
                                // External query cells display the property of the first
                                // configured column only.
                                output.PostContent.AppendHtml($"<td><span class=\"rtsummary-data\" itx-extqueryrtanswer=\"rtrow.f_{q.Id.ToString("N")}\" itx-extqueryrtanswer-property=\"{(q.Configuration as ExternalQueryFieldConfiguration).Columns[0].PropertyName}\"></span></td>");
                                break;
                            case ROControlType.MPListField:
                                // List fields bind the companion _DisplayName value instead of the
                                // raw answer.
                                output.PostContent.AppendHtml($"<td><span class=\"rtsummary-data\" ng-bind=\"rtrow.f_{q.Id.ToString("N")}_DisplayName\"></span></td>");
                                break;
                            case ROControlType.TrueFalseField:
                                output.PostContent.AppendHtml($"<td><span class=\"rtsummary-data\" ng-bind=\"rtrow.f_{q.Id.ToString("N")}\"></span></td>");
                                break;
                            
                            default:
                                output.PostContent.AppendHtml($"<td><span class=\"rtsummary-data\" ng-bind=\"rtrow.f_{q.Id.ToString("N")}\"></span></td>");
                                break;
                        }
                    }

                }
                // Each row ends with a remove link, whose handling is left to client-side code.
                output.PostContent.AppendHtml("<td class=\"rtsummary-remove-col\"><a class=\"removeselected\" href=\"\"><i class=\"far fa-trash-alt\"></i></a></td>");



                output.PostContent.AppendHtml("</tr>");
                output.PostContent.AppendHtml("</tbody>");
                output.PostContent.AppendHtml("</table>");
                output.PostContent.AppendHtml("</div>");
                output.PostContent.AppendHtml("</div>");

                // These last two close the col-xs-12 div and the outer container opened on the
                // first question.
                output.PostContent.AppendHtml("</div>");

                output.PostContent.AppendHtml("</div>");
            }

        }

    }
}
