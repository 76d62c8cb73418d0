/*
 * Sets where an element marked itx-ro-href navigates for a request offering. A redirecting
 * offering gets a plain href, optionally opening a new tab. Any other offering gets a ui-sref to
 * the request-form state, carrying the service and offering ids.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System;
using System.ComponentModel.DataAnnotations;

namespace obsaLin.ITSMPortal.Areas.EndUser.TagHelpers
{
    [HtmlTargetElement(Attributes = "itx-ro-href")]
    public class ROHrefTagHelper : TagHelper
    {

        [Required]
        // EMObject is a dictionary: without a null prefix Razor binds itx-ro-href-service into it as "service".
        [HtmlAttributeName("itx-ro-href", DictionaryAttributePrefix = null)]
        public EMObject RequestOffering { get; set; }

        [HtmlAttributeName("itx-ro-href-service")]
        public ServiceCatalogHelper Service { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output) {

            // Only a stored boolean true selects the redirect. A missing key or a value of another
            // type falls through to ui-sref.
            if (RequestOffering.ContainsKey("IsRedirect") && (RequestOffering["IsRedirect"] is bool && (bool)RequestOffering["IsRedirect"])) {
                output.Attributes.Add("href", RequestOffering["RedirectURL"]);
                if (RequestOffering["IsRedirectToNewTab"] is bool && (bool)RequestOffering["IsRedirectToNewTab"]) {
                    output.Attributes.Add("target", "_blank");
                }
            }
            else {
                // Doubled braces are literal in String.Format, giving for example
                // request-form({serviceId: 'x', roId: 'y'}).
                output.Attributes.Add("ui-sref", String.Format("request-form({{serviceId: '{0}', roId: '{1}'}})", Service.ServiceOfferingId, RequestOffering.GetValue<Guid>("$Id$")));
            }

        }
    }
}
