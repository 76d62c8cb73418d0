/*
 * Turns a grid-type request offering question into itx-queryresult-* attributes on its element for
 * client-side code to read. Flags are written as the strings "true" and "false". Instance picker
 * questions also get their target id and can default to the current user.
 */
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obsaLin.ITSMPortal.Areas.EndUser.TagHelpers
{
    [HtmlTargetElement(Attributes = "itx-queryresult-question")]
    public class ROQueryResultTagHelper : TagHelper
    {

        [Required]
        [HtmlAttributeName("itx-queryresult-question")]
        public ROQuestion Question { get; set; }

        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output) {

            // Read unconditionally below, so the question's configuration is expected to be a grid
            // field configuration.
            GridFieldConfiguration cfg = Question.Configuration as GridFieldConfiguration;

            // Removes the bound attribute so the question object is not rendered into the HTML.
            output.Attributes.RemoveAll("itx-queryresult-question");
            output.Attributes.Add("itx-queryresult-ordinal", Question.Ordinal);
            output.Attributes.Add("itx-queryresult-id", Question.Id.ToString("N"));
            // Required is the inverse of Optional.
            output.Attributes.Add("itx-queryresult-required", Question.Optional ? "false" : "true");
            output.Attributes.Add("itx-queryresult-readonly", Question.DisplayOnly ? "true" : "false");
            output.Attributes.Add("itx-queryresult-donotpreload", cfg.IsDoNotPreload ? "true" : "false");
            output.Attributes.Add("itx-queryresult-ismultiselection", cfg.IsMultiSelectAllowed ? "true" : "false");
            output.Attributes.Add("itx-queryresult-isclearandhidesearch", cfg.IsClearAndHideSearch ? "true" : "false");
            output.Attributes.Add("itx-queryresult-ishidesearchbar", cfg.IsHideSearchBar ? "true" : "false");
            output.Attributes.Add("itx-queryresult-usepaging", cfg.UsePaging ? "true" : "false");
            output.Attributes.Add("itx-queryresult-querytype", Question.ControlTypeEnum);
            output.Attributes.Add("itx-queryresult-refreshon", cfg.RefreshOnChangeList);
            output.Attributes.Add("itx-queryresult-addoneinstance", cfg.AutoAddWithOneInstance ? "true" : "false");
            output.Attributes.Add("itx-queryresult-isexpandbydefault", cfg.IsExpandByDefault ? "true" : "false");

            if (Question.DependentFromOther) {
                // Builds an object-literal array. Example: DependentOn {3: "Name"} gives [{ f_3:
                // "Name"}].
                output.Attributes.Add("itx-queryresult-dependon", "[" + string.Join(",", Question.DependentOn.Select(pair => "{ f_" + pair.Key + ": \"" + pair.Value + "\"}").ToArray()) + "]");
            }

            if (Question.ControlTypeEnum == ROControlType.InsancePickerField) {
                InsancePickerFieldConfiguration fieldConfig = (InsancePickerFieldConfiguration)Question.Configuration;
                if (fieldConfig.IsSetCurrentUserAsDefaultValue) {
                    // Resolved from the request's services on each Process call, because this
                    // helper has no constructor injection.
                    ISdkService sdkService = (ISdkService)ViewContext.HttpContext.RequestServices.GetService(typeof(ISdkService));
                    if (sdkService.CacheHelper.EMOCurrentUser != null)
                        Question.DefaultValue = sdkService.CacheHelper.EMOCurrentUser.Object.Id.ToString("D");

                }

                output.Attributes.Add("itx-queryresult-targetid", fieldConfig.ClassOdTypeProjectionId);
                output.Attributes.Add("itx-queryresult-istp", fieldConfig.IsTypeProjection ? "true" : "false");
            }

            // Written last so that a current-user default assigned above is the one emitted.
            output.Attributes.Add("itx-queryresult-defaultvalue", Question.DefaultValue);

        }
    }
}
