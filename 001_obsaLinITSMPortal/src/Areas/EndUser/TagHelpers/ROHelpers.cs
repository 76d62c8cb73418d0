/*
 * Two Razor tag helpers that emit AngularJS markup for request-offering forms.
 * ROConditionTagHelper turns a question's or page's condition settings into itx-condition-*
 * attributes, an element id and an ng-show expression derived from that id, so client script can
 * show or hide the element. In summary mode it adds only the ng-show, and it adds nothing for
 * questions inside repeating tables. ROErrorSpanTagHelper writes two error spans bound to Angular
 * validation state, with the required message taken from the SDK service's global localizer.
 */
using System;
using System.Text;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;
using obsaLin.ITSMPortal.Models.SDK;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;

namespace obsaLin.ITSMPortal.Areas.EndUser.TagHelpers
{
	[HtmlTargetElement(Attributes = "itx-rocondition")]
	public class ROConditionTagHelper : TagHelper
	{
		/// <summary>
		/// Assigned in Process only when the bound object is an ROQuestion or ROPage.
		/// </summary>
		string uniqueId;

		[ViewContext, HtmlAttributeNotBound]
		public ViewContext ViewContext { get; set; }

		[Required, HtmlAttributeName("itx-rocondition")]
		public ConditionElement QuestionOrPage { get; set; }

		[HtmlAttributeName("itx-rocondition-summary")]
		public bool IsSummary { get; set; }

		public override void Process(TagHelperContext context, TagHelperOutput output)
		{
			// Removed before any early return, so these attributes never reach the rendered HTML.
			output.Attributes.RemoveAll("itx-rocondition");
			output.Attributes.RemoveAll("itx-rocondition-summary");

			if (QuestionOrPage.ConditionMode == ConditionModeEnum.NoCondition)
				return;

			// bei summary von repeating Tables nix machen
			if (IsSummary)
			{
				var q = QuestionOrPage as ROQuestion;
				if (q != null && q.IsInsideRepeatingTable)
					return;
			}


			// An empty Guid means there is no depended question, so no condition markup is added.
			if (QuestionOrPage.ConditionDependedQuestion != Guid.Empty)
			{
				if (!IsSummary)
				{
					output.Attributes.Add("itx-condition-mode", QuestionOrPage.ConditionMode);
					// Format "N" gives 32 hex digits without hyphens.
					output.Attributes.Add("itx-condition-dependon", QuestionOrPage.ConditionDependedQuestion.ToString("N"));
					output.Attributes.Add("itx-condition-operator", QuestionOrPage.ConditionOperator);
					output.Attributes.Add("itx-condition-value", QuestionOrPage.ConditionValue);
					output.Attributes.Add("itx-condition-qrcolumn", QuestionOrPage.ConditionQueryResultColumn);

					if (QuestionOrPage.ConditionOperator == DependOperators.ExternalScript)
						output.Attributes.Add("itx-condition-externalscriptid", QuestionOrPage.ConditionExternalScriptId.ToString("N"));
				}
				if (QuestionOrPage is ROQuestion)
				{
					var q = (ROQuestion)QuestionOrPage;
					// For a question the id is "f_" plus its "N" Guid plus "_qdiv"; for page 3 it
					// is "p_3_qdiv", giving ng-show "p_3_qdiv_show".
					uniqueId = "f_" + q.Id.ToString("N") + "_qdiv";
					// Summary elements get no id, only the same ng-show expression as the form
					// element.
					if (!IsSummary)
						output.Attributes.Add("id", uniqueId);
				}
				else if (QuestionOrPage is ROPage)
				{
					var p = (ROPage)QuestionOrPage;
					uniqueId = "p_" + p.PageNmbr + "_qdiv";
					if (!IsSummary)
						output.Attributes.Add("id", uniqueId);
				}
				output.Attributes.Add("ng-show", uniqueId + "_show");
			}
		}
	}



	[HtmlTargetElement("itx-roquestion-error", TagStructure = TagStructure.NormalOrSelfClosing)]
	public class ROErrorSpanTagHelper : TagHelper
	{
		ISdkService sdkService;
		public ROErrorSpanTagHelper(ISdkService sdkService)
		{
			this.sdkService = sdkService;
		}

		[Required]
		public ROQuestion Question { get; set; }

		[Required]
		public ROPage Page { get; set; }

		public override void Process(TagHelperContext context, TagHelperOutput output)
		{
			// An empty tag name drops the wrapper element, so only the spans are rendered.
			output.TagName = "";

			StringBuilder sb = new StringBuilder();
			ROControlType ctrlType = this.Question.ControlTypeEnum;

			// True/false fields are addressed through a radio{page}_f_{ordinal} object, e.g. page
			// 2, ordinal 5 gives radio2_f_5.f_5, not requestForm.page2.f_5.
			if (ctrlType == ROControlType.TrueFalseField)
			{
				// Lists each error message except the "required" key, which the next span covers
				// once the field is touched.
				sb.AppendLine(
					String.Format("<span class='error' ng-show='radio{0}_f_{1}.$invalid && key != \"required\"' ng-repeat='(key, value) in radio{2}_f_{3}.$error' ng-bind='radio{4}_f_{5}.f_{6}.$messages[key]'></span>"
						, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Question.Ordinal));

				sb.AppendLine(
					String.Format("<span class='error' ng-show='radio{0}_f_{1}.f_{2}.$invalid && radio{3}_f_{4}.f_{5}.$touched && radio{6}_f_{7}.f_{8}.$error.required'>{9}</span>"
						, Page.PageNmbr, Question.Ordinal, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Question.Ordinal
						, sdkService.GlobalLocalizer["ValidationMessageRequired"]));
			}
			else
			{
				// Shown only after the field is touched and lists every error key's message.
				sb.AppendLine(
					String.Format("<span class='error' ng-show='requestForm.page{0}.f_{1}.$invalid && requestForm.page{2}.f_{3}.$touched' ng-repeat='(key, value) in requestForm.page{4}.f_{5}.$error' ng-bind='requestForm.page{6}.f_{7}.$messages[key]'></span>"
						, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal));

				sb.AppendLine(
					String.Format("<span class='error' ng-show='requestForm.page{0}.f_{1}.$invalid && requestForm.page{2}.f_{3}.$touched && requestForm.page{4}.f_{5}.$error.required'>{6}</span>"
						, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, Page.PageNmbr, Question.Ordinal, sdkService.GlobalLocalizer["ValidationMessageRequired"]));
			}

			// PreContent places the spans before any child content of the tag.
			output.PreContent.SetHtmlContent(sb.ToString());
		}
	}
}
