/*
 * Fills in any element that carries an itx-controlheader attribute, using a FormControlTagHelper
 * instance passed through that attribute. It sets a right-placed uib-tooltip and the label text.
 * Both come from the control's own Description and Header, or fall back to Angular bindings on
 * formContext for the control's Property.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.AspNetCore.Html;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    [HtmlTargetElement(Attributes = "itx-controlheader")]
    public class FormControlHeaderHelper : TagHelper
    {
        [HtmlAttributeName("itx-controlheader")]
        public FormControlTagHelper Control { get; set; }
        
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // Removes itx-fieldtooltip so it is not written into the rendered markup.
            output.Attributes.RemoveAll("itx-fieldtooltip");
            output.Attributes.SetAttribute("tooltip-placement", "right");
            // Control must be bound, or this read throws. With no description set, Property
            // "Title" gives the tooltip {{formContext.Title.Description}}, which is resolved on
            // the client.
            if (string.IsNullOrEmpty(Control.Description))
            {
                output.Attributes.SetAttribute("uib-tooltip", "{{formContext." + Control.Property + ".Description}}");
            }
            else
            {
                output.Attributes.SetAttribute("uib-tooltip", Control.Description);
            }

            // Without a Header, ng-bind fills the element with the DisplayName from formContext.
            // Otherwise the header is set as encoded text content.
            if (string.IsNullOrEmpty(Control.Header))
            {
                output.Attributes.SetAttribute("ng-bind", "formContext." + Control.Property + ".DisplayName");
            }
            else
            {
                output.Content.SetContent(Control.Header);
            }
        }
    }
}
