/*
 * Renders one request-offering form question as Angular-bound HTML for the end-user portal,
 * picking the markup from the question's control type. Process first hides display-only questions
 * unless their value should show. It then hands off to one Render method per control type, which
 * sets the tag name and writes attributes or inner HTML. Each Render method reports whether the
 * shared attribute block (class, name, id, ng-model, validation and default-value-script
 * attributes) should still be added to the output element. Methods that build their own inputs, or
 * delegate to a partial view, return false so those attributes are not added twice. Naming is
 * shared throughout: form field names use the question ordinal, element ids and model keys use the
 * question id in "N" format.
 */
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

namespace obsaLin.ITSMPortal.Areas.EndUser.TagHelpers
{
    /// <summary>
    /// Tag helper for a self-closing itx-requestofferingfield element. Every rendering decision
    /// comes from Question; Page supplies only the page number used in Angular form expressions.
    /// </summary>
    [HtmlTargetElement("itx-requestofferingfield", TagStructure = TagStructure.WithoutEndTag)]
    public class ROFieldTagHelper : TagHelper
    {
        /// <summary>
        /// Kept so the SDK service can be resolved from the current request on each Process call,
        /// rather than at construction time.
        /// </summary>
        private IHttpContextAccessor httpContextAccessor;

        /// <summary>
        /// Injected by Razor rather than bound from markup. RenderPartialView uses it to render
        /// partial views for the attachment, instance picker, external query and unknown control
        /// types.
        /// </summary>
        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }
        [Required]
        public ROQuestion Question { get; set; }
        [Required]
        public ROPage Page { get; set; }
        /// <summary>
        /// Extra CSS classes from the element's class attribute. They are merged with the result of
        /// GetValidationClasses wherever a visible input is built; a null value joins as an empty
        /// string, which gives a leading space that is harmless in a class list.
        /// </summary>
        public string Class { get; set; }

        public ROFieldTagHelper(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Order matters: the suppression check runs before any rendering, and the shared
        /// attributes are applied only after the type-specific method has decided whether it owns
        /// its attributes. Control types with no case in the switch add nothing of their own, but
        /// still receive the shared attributes because the flag starts as true.
        /// </summary>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // Resolved per call; the localized fallback texts and the Yes/No radio labels come
            // from its GlobalLocalizer.
            var sdkService = this.httpContextAccessor.GetService<ISdkService>();
            var renderValidationAttributes = true;

            // if this is displayonly and not one of question types allowed to be displayonly without showing value: supress output
            if (Question.DisplayOnly && !Question.ShowValueForDisplayOnly && Question.ControlTypeEnum != ROControlType.InsancePickerField && Question.ControlTypeEnum != ROControlType.ExternalQuery && Question.ControlTypeEnum != ROControlType.Unknown)
            {
                // Nothing is emitted at all, not even the element tag, so the question is absent
                // from the client form data.
                output.SuppressOutput();
                return;
            }

            // render control
            switch (Question.ControlTypeEnum)
            {
                // String, date, double, int and inner-list fields return nothing that is used
                // here, so renderValidationAttributes stays true for them. RenderDateTimeField
                // does return a bool, but the call discards it.
                case ROControlType.StringField:
                    RenderStringField(output);
                    break;
                case ROControlType.DateField:
                    RenderDateTimeField(output, sdkService);
                    break;
                case ROControlType.DoubleField:
                    RenderDoubleField(output);
                    break;
                case ROControlType.IntField:
                    RenderIntField(output);
                    break;
                case ROControlType.InnerListField:
                    RenderInnerListField(output, sdkService);
                    break;
                case ROControlType.AttachmentField:
                    // Attachment, instance picker, MP list, true/false, unknown and external query
                    // all return false, which skips the shared attribute block below.
                    renderValidationAttributes = RenderAttachmentField(output);
                    break;
                case ROControlType.InsancePickerField:
                    renderValidationAttributes = RenderQueryResultField(output);
                    break;
                case ROControlType.MPListField:
                    renderValidationAttributes = RenderMPListField(output, sdkService);
                    break;
                case ROControlType.TrueFalseField:
                    renderValidationAttributes = RenderBooleanField(output, sdkService);
                    break;
                case ROControlType.Unknown:
                    renderValidationAttributes = RenderUnknownField(output);
                    break;
                case ROControlType.ExternalQuery:
                    renderValidationAttributes = RenderExternalQueryField(output);
                    break;
            }

            // add validation and behavior classes etc
            if (renderValidationAttributes)
            {
                // add class for validation and designing options
                output.Attributes.Add("class", String.Join(" ", new[] { this.Class, this.GetValidationClasses() }));

                // add name
                output.Attributes.Add("name", $"f_{Question.Ordinal.ToString()}");

                // add id for styling
                output.Attributes.Add("id", $"{Question.Id.ToString("N")}");

                // add model reference
                output.Attributes.Add("ng-model", $"formData.f_{Question.Id.ToString("N")}");

                // add question ordinal for external scripts
                output.Attributes.Add("data-questionordinal", Question.Ordinal);

                // output name
                output.Attributes.Add("data-outname", Question.AddressableOutputs.Keys.FirstOrDefault());

                // apply external validation
                if (Question.ExternalValidationScriptId != null)
                {
                    // The question id is passed as the validation key, matching the id attribute
                    // set above.
                    output.Attributes.Add("externalvalidation", Question.Id.ToString("N"));
                    // An empty or null custom message falls back to the localized
                    // "ExternalValidationFailed" text.
                    output.Attributes.Add("externalvalidation-message", String.IsNullOrEmpty(Question.ExternalValidationMessage) ? sdkService.GlobalLocalizer["ExternalValidationFailed"] : Question.ExternalValidationMessage);
                }

                // apply DefaultValueScript if need be
                if (Question.DefaultValueScriptId != null)
                {
                    // DefaultValueScriptId is nullable, so .Value is read only after the null
                    // check; "N" formats the id as 32 hex digits with no hyphens.
                    output.Attributes.Add("itx-defaultvaluefromscript", Question.DefaultValueScriptId.Value.ToString("N"));
                    output.Attributes.Add("itx-defaultvaluefromscript-updateon", Question.DefaultValueScriptUpdateOn);
                }

                // mark as required if needed
                if (!Question.Optional)
                {
                    // Both markers are added only for non-optional questions. GetValidationClasses
                    // has also added the "required" class in this case.
                    output.Attributes.Add("itx-novalidatehidden", null);
                    output.Attributes.Add("ng-required", "true");
                }
            }
        }

        /// <summary>
        /// Delegates to a partial view named after the last dot-separated segment of ControlType.
        /// For example, "Some.Namespace.MyControl" renders "_fieldMyControl". A ControlType with no
        /// dot gives LastIndexOf -1, so the whole string is used. Returns false because the partial
        /// view produces its own inputs.
        /// </summary>
        private bool RenderUnknownField(TagHelperOutput output)
        {
            var ValidationAttributesAdded = false;
            // An empty tag name drops the itx-requestofferingfield wrapper, so only the rendered
            // content reaches the page.
            output.TagName = "";
            var renderedString = ViewContext.RenderPartialView("_field" + Question.ControlType.Substring(Question.ControlType.LastIndexOf('.') + 1), Question);
            // Blocks synchronously on the async render, because Process is the synchronous tag
            // helper entry point.
            renderedString.Wait();
            output.Content.SetHtmlContent(renderedString.Result);
            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Renders the external query partial view, or the configured custom view when one is set.
        /// Configuration must be an ExternalQueryFieldConfiguration: another type fails the cast,
        /// and null throws when CustomView is read.
        /// </summary>
        private bool RenderExternalQueryField(TagHelperOutput output)
        {
            var ValidationAttributesAdded = false;
            output.TagName = "";
            ExternalQueryFieldConfiguration configuration = (ExternalQueryFieldConfiguration)Question.Configuration;

            // apply custom view if defined
            var fieldView = "_fieldExternalQuery";
            if (!string.IsNullOrEmpty(configuration.CustomView))
            {
                fieldView = configuration.CustomView;
            }

            var renderedString = ViewContext.RenderPartialView(fieldView, Question);
            renderedString.Wait();
            output.Content.SetHtmlContent(renderedString.Result);
            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Writes the complete checkbox or radio markup inline, including its own required,
        /// external validation and default-value-script attributes. It always returns false so
        /// Process adds none of the shared attributes.
        /// </summary>
        private bool RenderBooleanField(TagHelperOutput output, ISdkService sdkService)
        {
            // init
            output.TagName = "";
            // Only a boxed bool counts as an override; any other DefaultValue type, or null,
            // leaves it null. The data-defaultvalue attributes then render empty.
            bool? overrideDefaultValue = (Question.DefaultValue is bool) ? (bool)Question.DefaultValue : (bool?)null;
            // Read with "as", so a non-boolean configuration makes config null, and the
            // IsRenderAsCheckbox access below throws.
            BooleanFieldConfiguration config = Question.Configuration as BooleanFieldConfiguration;

            // The success class reads a scope form object named from page number and ordinal, e.g.
            // PageNmbr 2 and Ordinal 5 give radio2_f_5.f_5.$valid.
            if (config.IsRenderAsCheckbox)
            {
                // render form-group
                output.Content.AppendHtml($@"<div class=""input-group{(Question.Optional ? "" : " required-field")} true-false-checkbox-group"" ng-class=""{{success: radio{Page.PageNmbr}_f_{Question.Ordinal}.f_{Question.Ordinal}.$valid}}"">");

                // checkbox itself
                output.Content.AppendHtml($@"<label tabindex=""0"" itx-enter-click><input type=""checkbox"" class=""d-none"" ng-model=""{$"formData.f_{Question.Id.ToString("N")}"}"" ng-change=""radio{Page.PageNmbr}_f_{Question.Ordinal}.f_{Question.Ordinal}.$setTouched()"" ng-true-value=""'True'"" ng-false-value=""'False'"" name=""{$"f_{Question.Ordinal.ToString()}"}"" id=""{Question.Id.ToString("N")}check"" data-defaultvalue=""{(overrideDefaultValue != null ? (overrideDefaultValue.Value ? "True" : "False") : "")}"" {(overrideDefaultValue != null && overrideDefaultValue.Value ? $@" ng-init=""formData.f_{Question.Id.ToString("N")}='True'"" " : $@" ng-init=""formData.f_{Question.Id.ToString("N")}='False'"" ")} {(Question.DisplayOnly ? "disabled" : "")}");

                // add validation attributes
                if (!Question.Optional)
                {
                    // allowInvalid keeps the model value written even while the required check
                    // fails, so an unchecked box still holds 'False'.
                    output.Content.AppendHtml(" required ng-model-options=\"{ allowInvalid: true }\"");
                }
                if (Question.ExternalValidationScriptId != null)
                {
                    output.Content.AppendHtml(" externalvalidation=\"" + Question.Id.ToString("N") + "\"");
                    // The message is HTML-encoded here because it is written into raw HTML, unlike
                    // the shared block, which goes through tag helper attributes.
                    output.Content.AppendHtml(" externalvalidation-message=\"" + HttpUtility.HtmlEncode(String.IsNullOrEmpty(Question.ExternalValidationMessage) ? sdkService.GlobalLocalizer["ExternalValidationFailed"] : Question.ExternalValidationMessage) + "\"");
                }
                if (Question.DefaultValueScriptId != null)
                {
                    output.Content.AppendHtml(" itx-defaultvaluefromscript=\"" + Question.DefaultValueScriptId.Value.ToString("N") + "\"");
                    output.Content.AppendHtml(" itx-defaultvaluefromscript-updateon=\"" + Question.DefaultValueScriptUpdateOn + "\"");
                }
                // Closes the input tag opened above, after all optional attributes have been
                // appended.
                output.Content.AppendHtml(" >");

                // checked label
                output.Content.AppendHtml("<label for=\"" + Question.Id.ToString("N") + "check\" class=\"d-none checkbox-checked-label\"><span class=\"fas fa-check-square\"></span></label>");

                // unchecked label
                output.Content.AppendHtml("<label for=\"" + Question.Id.ToString("N") + "check\" class=\"checkbox-unchecked-label\"><span class=\"far fa-square\"></span></label>");

                // text label
                output.Content.AppendHtml("<label for=\"" + Question.Id.ToString("N") + "check\"><span class=\"announcement-checkbox-text\">" + HttpUtility.HtmlEncode(Question.Prompt) + "</span></label>");

                // close checkbox
                output.Content.AppendHtml("</label>");

                // close form-group
                output.Content.AppendHtml("</div>");
            }
            else
            {
                // render form-group
                output.Content.AppendHtml($@"<div class=""input-group{(Question.Optional ? "" : " required-field")}"" ng-class=""{{success: radio{Page.PageNmbr}_f_{Question.Ordinal}.f_{Question.Ordinal}.$valid}}"">");

                // yes radio button
                output.Content.AppendHtml($@"<label tabindex=""0"" itx-enter-click><input type=""radio"" name=""f_{Question.Ordinal.ToString()}"" ng-model=""formData.f_{Question.Id.ToString("N")}"" id=""{Question.Id.ToString("N")}yes"" value=""True"" data-defaultvalue=""{(overrideDefaultValue != null ? (overrideDefaultValue.Value ? "True" : "False") : "")}"" {(overrideDefaultValue != null && overrideDefaultValue.Value ? $@" ng-init=""formData.f_{Question.Id.ToString("N")}='True'"" " : $@" ng-init=""formData.f_{Question.Id.ToString("N")}=undef"" ")} {(Question.Optional ? "" : "required")} {(Question.DisplayOnly ? "disabled" : "")}");
                // Only the Yes radio carries the default-value-script attributes; both radios
                // carry the external validation attributes.
                if (Question.ExternalValidationScriptId != null)
                {
                    output.Content.AppendHtml(" externalvalidation=\"" + Question.Id.ToString("N") + "\"");
                    output.Content.AppendHtml(" externalvalidation-message=\"" + HttpUtility.HtmlEncode(String.IsNullOrEmpty(Question.ExternalValidationMessage) ? sdkService.GlobalLocalizer["ExternalValidationFailed"] : Question.ExternalValidationMessage) + "\"");
                }
                if (Question.DefaultValueScriptId != null)
                {
                    output.Content.AppendHtml(" itx-defaultvaluefromscript=\"" + Question.DefaultValueScriptId.Value.ToString("N") + "\"");
                    output.Content.AppendHtml(" itx-defaultvaluefromscript-updateon=\"" + Question.DefaultValueScriptUpdateOn + "\"");
                }
                output.Content.AppendHtml($@" ><span class=""true-false-label-icon true fas fa-dot-circle""></span><span class=""true-false-label-icon false far fa-circle""></span><span class=""true-false-label-name"">{sdkService.GlobalLocalizer["EndUserYesRadio"]}</span></label>");

                // no radio button
                output.Content.AppendHtml($@"<label tabindex=""0"" itx-enter-click><input type=""radio"" name=""f_{Question.Ordinal.ToString()}"" ng-model=""formData.f_{Question.Id.ToString("N")}"" id=""{Question.Id.ToString("N")}no"" value=""False"" data-defaultvalue=""{(overrideDefaultValue != null ? (overrideDefaultValue.Value ? "True" : "False") : "")}"" {(overrideDefaultValue != null && !overrideDefaultValue.Value ? $@" ng-init=""formData.f_{Question.Id.ToString("N")}='False'"" " : "")} {(Question.Optional ? "" : "required")} {(Question.DisplayOnly ? "disabled" : "")}");
                if (Question.ExternalValidationScriptId != null)
                {
                    output.Content.AppendHtml(" externalvalidation=\"" + Question.Id.ToString("N") + "\"");
                    output.Content.AppendHtml(" externalvalidation-message=\"" + HttpUtility.HtmlEncode(String.IsNullOrEmpty(Question.ExternalValidationMessage) ? sdkService.GlobalLocalizer["ExternalValidationFailed"] : Question.ExternalValidationMessage) + "\"");
                }
                output.Content.AppendHtml($@" ><span class=""true-false-label-icon true fas fa-dot-circle""></span><span class=""true-false-label-icon false far fa-circle""></span><span class=""true-false-label-name"">{sdkService.GlobalLocalizer["EndUserNoRadio"]}</span></label>");

                // close form-group
                output.Content.AppendHtml("</div>");
            }

            // output
            return false;
        }

        /// <summary>
        /// Builds a dropdown for an enum-backed list. PreContent opens the wrapper; Content holds
        /// the hidden input that carries the real value, name and validation. PostContent holds a
        /// visible read-only text box bound to the separate _DisplayName model, plus the picker
        /// element. Returns false because the hidden input already holds the validation attributes.
        /// </summary>
        private bool RenderMPListField(TagHelperOutput output, ISdkService sdkService)
        {
            var ValidationAttributesAdded = false;
            // render wrapper
            output.TagName = "";
            // Unlike the true/false field, the success class reads
            // requestForm.page{PageNmbr}.f_{Ordinal}, e.g. requestForm.page2.f_5.$valid.
            output.PreContent.SetHtmlContent($@"<div class=""itx-dropdown {(Question.Optional ? "" : "required-field")}"" ng-class=""{{success: requestForm.page{Page.PageNmbr}.f_{Question.Ordinal}.$valid}}"">");
            output.Content.SetHtmlContent(BuildHiddenInput(sdkService.GlobalLocalizer["ExternalValidationFailed"]));
            // Display-only questions get a disabled box with no auto-collapse or no-background
            // class; the validation classes are repeated here for styling.
            output.PostContent.SetHtmlContent("<input type=\"text\" " + (Question.DisplayOnly ? "disabled" : "itx-autocollapse") + " itx-enter-click=\"preventDefault\" class=\"dropdown-toggle white-back " + (Question.DisplayOnly ? "" : "no-background") + " " + String.Join(" ", new[] { this.Class, GetValidationClasses() }) + "\" itx-toggle=\"dropdown\" aria-expanded=\"false\" id=\"" + Question.Id.ToString("N") + "\" readonly=\"readonly\" data-inputtype=\"text\" ng-model=\"formData.f_" + Question.Id.ToString("N") + "_DisplayName\" />");

            // render enum picker
            MPListFieldConfiguration configuration = (MPListFieldConfiguration)Question.Configuration;
            // The caret label is hidden for display-only questions so the dropdown cannot be
            // opened from it.
            output.PostContent.AppendHtml("<label for=\"" + Question.Id.ToString("N") + "\" class=\"" + (Question.DisplayOnly ? "d-none" : "") + "\"><span class=\"fas fa-caret-down ro-input-icon-down\"></span></label>");
            // The model starts as null. Which entries get selected is left to the
            // itx-ro-enumpicker directive, driven by the enum id, the selection mode and the
            // HTML-encoded default value.
            output.PostContent.AppendHtml($@"<div class=""itx-dropdown-menu w-100 py-1 border-0 ro-dropdown-menu"" aria-labelledby=""{Question.Id.ToString("N")}"" ng-model=""{$"formData.f_{Question.Id.ToString("N")}"}"" ng-init=""{$"formData.f_{Question.Id.ToString("N")}"}=null"" itx-ro-enumpicker=""{configuration.EnumId}"" itx-ro-enumpicker-selectionmode=""{configuration.SelectionMode}"" itx-ro-enumpicker-defaultvalue=""{HttpUtility.HtmlEncode(Question.DefaultValue)}""></div>");

            // close wrapper
            output.PostContent.AppendHtml("</div>");

            // return validation
            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Same pattern as the external query field: renders the instance picker partial view, or
        /// the configured custom view, and returns false. Configuration must be an
        /// InsancePickerFieldConfiguration.
        /// </summary>
        private bool RenderQueryResultField(TagHelperOutput output)
        {
            var ValidationAttributesAdded = false;
            // render wrapper
            output.TagName = "";

            InsancePickerFieldConfiguration configuration = (InsancePickerFieldConfiguration)Question.Configuration;

            // apply custon view if defined
            var fieldView = "_fieldInstancePicker";
            if (!string.IsNullOrEmpty(configuration.InstancePickerCustomView))
            {
                fieldView = configuration.InstancePickerCustomView;
            }

            // Blocks on the async render, as in RenderUnknownField.
            var renderedString = ViewContext.RenderPartialView(fieldView, Question);
            renderedString.Wait();
            output.Content.SetHtmlContent(renderedString.Result);
            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Renders the attachment partial view without looking at the configuration; the view
        /// supplies its own inputs, hence false.
        /// </summary>
        private bool RenderAttachmentField(TagHelperOutput output)
        {
            var ValidationAttributesAdded = false;
            // render wrapper
            output.TagName = "";
            var renderedString = ViewContext.RenderPartialView("_fieldAttachment", Question);
            renderedString.Wait();
            output.Content.SetHtmlContent(renderedString.Result);
            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Renders a read-only text input with a button list as its dropdown. The input is written
        /// as raw HTML with its own name, id, model and validation attributes. The return value is
        /// void, so Process still applies its shared attributes to the output element.
        /// </summary>
        private void RenderInnerListField(TagHelperOutput output, ISdkService sdkService)
        {
            // add list options
            InnerListFieldConfiguration innerListConfiguration = ((InnerListFieldConfiguration)Question.Configuration);
            string currentEnumValue = string.Empty;

            if (innerListConfiguration != null)
            {
                // current defaultvalue
                string defaultValue = innerListConfiguration.ListValues.Where(p => p.Value).Select(p => p.Key).FirstOrDefault();
                if (defaultValue != null)
                {
                    // Quotes are backslash-escaped and then HTML-encoded, because this value ends
                    // up inside an HTML attribute.
                    currentEnumValue = HttpUtility.HtmlEncode(defaultValue.Replace("'", "\\'"));
                }

                // check if there is an ODSP Override
                object overrideValueAsObject = Question.DefaultValue;
                // A string DefaultValue overrides the configured default only if it matches an
                // existing key, ignoring case; a value that is not in the list is ignored.
                string overrideDefaultValue = overrideValueAsObject as string;

                if (overrideDefaultValue != null && innerListConfiguration.ListValues.Any(p => p.Key.Equals(overrideDefaultValue, StringComparison.InvariantCultureIgnoreCase)))
                {
                    currentEnumValue = HttpUtility.HtmlEncode(overrideDefaultValue.Replace("'", "\\'"));
                }
            }

            // display enum list
            output.TagName = "";
            // The input tag is left open so the optional attributes below can be appended before "
            // />" closes it.
            output.Content.SetHtmlContent($@"<input type=""text""  {(Question.DisplayOnly ? "disabled" : "itx-autocollapse")} itx-enter-click=""preventDefault"" class=""dropdown-toggle white-back {(Question.DisplayOnly ? "" : "no-background")} {String.Join(" ", new[] { this.Class, GetValidationClasses() })}"" data-bs-toggle=""dropdown"" aria-expanded=""false"" name=""{$"f_{Question.Ordinal.ToString()}"}"" id=""{Question.Id.ToString("N")}"" ng-model=""{$"formData.f_{Question.Id.ToString("N")}"}"" data-questionordinal=""{Question.Ordinal}"" data-defaultvalue=""{currentEnumValue}"" data-outname=""{Question.AddressableOutputs.Keys.FirstOrDefault()}"" readonly=""readonly"" {(Question.Optional ? "" : "required")}");

            // apply external validation stuff if needed
            if (Question.ExternalValidationScriptId != null)
            {
                output.Content.AppendHtml(" externalvalidation=\"" + Question.Id.ToString("N") + "\"");
                output.Content.AppendHtml(" externalvalidation-message=\"" + HttpUtility.HtmlEncode(String.IsNullOrEmpty(Question.ExternalValidationMessage) ? sdkService.GlobalLocalizer["ExternalValidationFailed"] : Question.ExternalValidationMessage) + "\"");
            }

            if (Question.DefaultValueScriptId != null)
            {
                output.Content.AppendHtml(" itx-defaultvaluefromscript=\"" + Question.DefaultValueScriptId.Value.ToString("N") + "\"");
                output.Content.AppendHtml(" itx-defaultvaluefromscript-updateon=\"" + Question.DefaultValueScriptUpdateOn + "\"");
            }

            // close input
            output.Content.AppendHtml(" />");

            // render dropdown list
            output.PostContent.SetHtmlContent("<label for=\"" + Question.Id.ToString("N") + "\" class=\"" + (Question.DisplayOnly ? "d-none" : "") + "\"><span class=\"fas fa-caret-down ro-input-icon-down\"</span></label>");
            // The list id is derived from the ordinal, e.g. "f_5_dropdown".
            output.PostContent.AppendHtml("<ul id=\"f_" + Question.Ordinal.ToString() + "_dropdown\" class=\"dropdown-menu w-100 py-1 border-0 ro-dropdown-menu\" aria-labelledby=\"" + Question.Id.ToString("N") + "\">");
            if (innerListConfiguration != null)
            {
                // add empty option if no default option is present
                bool hasNoDefaultOption = innerListConfiguration.ListValues.Where(pair => pair.Value).Count() <= 0;
                if (hasNoDefaultOption)
                {
                    output.PostContent.AppendHtml("<li><button type=\"button\" class=\"dropdown-item ro-select-item\" itx-enter-click ng-click=\"" + $"formData.f_{Question.Id.ToString("N")}=''" + "\">&nbsp;</button></li>");
                }

                // loop
                foreach (string enumValue in innerListConfiguration.ListValues.Keys)
                {
                    string displayName = HttpUtility.HtmlEncode(enumValue);
                    // JS-escaped first, then HTML-encoded, because the value sits in a quoted JS
                    // string inside an HTML attribute. For example, O'Brien becomes O\'Brien, and
                    // its quote is then written as an entity that the browser decodes back.
                    string jsValue = HttpUtility.HtmlEncode(EscapeJsString(enumValue));
                    // Matching ignores case, so with DefaultValue "low" and key "Low" the "Low"
                    // item is the one that initializes the model on load.
                    if (enumValue.Equals(currentEnumValue, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The default item sets the model both at init and on click; every other
                        // item sets it only on click.
                        output.PostContent.AppendHtml("<li><button type=\"button\" class=\"dropdown-item ro-select-item\" ng-init=\"" + $"formData.f_{Question.Id.ToString("N")} = '{jsValue}'" + "\" itx-enter-click ng-click=\"" + $"formData.f_{Question.Id.ToString("N")} = '{jsValue}'" + "\">" + displayName + "</button></li>");
                    }
                    else
                    {
                        output.PostContent.AppendHtml("<li><button type=\"button\" class=\"dropdown-item ro-select-item\" itx-enter-click ng-click=\"" + $"formData.f_{Question.Id.ToString("N")} = '{jsValue}'" + "\">" + displayName + "</button></li>");
                    }
                }
            }
            output.PostContent.AppendHtml("</ul>");
        }

        /// <summary>
        /// Renders a "spin" element carrying the raw default value, step 1 and an optional min/max
        /// range. The shared attributes from Process are then added to the same element.
        /// </summary>
        private void RenderIntField(TagHelperOutput output)
        {
            IntFieldConfiguration intConfiguration = (IntFieldConfiguration)Question.Configuration;
            output.TagName = "spin";
            // DefaultValue is added as-is; a null value becomes an attribute with no value.
            output.Attributes.Add("value", Question.DefaultValue);
            output.Attributes.Add("data-defaultvalue", Question.DefaultValue);
            output.Attributes.Add("step", "1");
            if (Question.DisplayOnly)
            {
                output.Attributes.Add("readonly", "");
            }

            // A null configuration, or one with LimitIntegerRange off, leaves the spinner
            // unbounded.
            if (intConfiguration != null && intConfiguration.LimitIntegerRange)
            {
                output.Attributes.Add("min", intConfiguration.MinimumValue);
                output.Attributes.Add("max", intConfiguration.MaximumValue);
            }

            if (Question.DefaultValue != null)
            {
                // The default is interpolated unquoted into the Angular expression, e.g. 5 gives
                // "formData.f_<id> = 5", so the model starts as a number.
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = {Question.DefaultValue}");
            }
            else
            {
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = null");
            }
        }

        /// <summary>
        /// Same as RenderIntField, but with step 0.1 and two decimals. The default is used only
        /// when it is a boxed double.
        /// </summary>
        private void RenderDoubleField(TagHelperOutput output)
        {
            DoubleFieldConfiguration doubleConfiguration = (DoubleFieldConfiguration)Question.Configuration;
            output.TagName = "spin";
            // NaN marks "no default": it produces empty value attributes and a null model.
            double v = double.NaN;
            if (Question.DefaultValue is double)
            {
                v = (double)Question.DefaultValue;
            }

            // en-US formatting keeps "." as the decimal separator, e.g. 1.5 stays "1.5" rather
            // than "1,5". This matters because the number is also written into an Angular
            // expression.
            System.Globalization.CultureInfo enUs = new System.Globalization.CultureInfo("en-US");
            output.Attributes.Add("value", $"{(double.IsNaN(v) ? "" : v.ToString(enUs))}");
            output.Attributes.Add("data-defaultvalue", $"{(double.IsNaN(v) ? "" : v.ToString(enUs))}");
            output.Attributes.Add("step", "0.1");
            output.Attributes.Add("decimals", "2");
            if (Question.DisplayOnly)
            {
                output.Attributes.Add("readonly", "");
            }


            if (doubleConfiguration != null && doubleConfiguration.LimitDoubleRange)
            {
                // Bounds are formatted with the same culture so the client parses them
                // consistently.
                output.Attributes.Add("min", doubleConfiguration.MinimumValue.ToString(enUs));
                output.Attributes.Add("max", doubleConfiguration.MaximumValue.ToString(enUs));
            }

            if (!double.IsNaN(v))
            {
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = {v.ToString(enUs)}");
            }
            else
            {
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = null");
            }
        }

        /// <summary>
        /// Writes a hidden input that carries the name, model and validation, then a visible text
        /// input wired to the itx-ro-datetimepicker directive. The date rules from the
        /// configuration go into data-rule attributes.
        /// </summary>
        private bool RenderDateTimeField(TagHelperOutput output, ISdkService sdkService)
        {
            var ValidationAttributesAdded = false;
            DateFieldConfiguration dateConfiguration = (DateFieldConfiguration)Question.Configuration;

            ValidationAttributesAdded = false;
            // render wrapper
            output.TagName = "";

            // render input
            output.Content.SetHtmlContent(BuildHiddenInput(sdkService.GlobalLocalizer["ExternalValidationFailed"]));
            output.Content.AppendHtml($@"<input value=""{HttpUtility.HtmlEncode(Question.DefaultValue)}""");
            output.Content.AppendHtml($@"class=""{String.Join(" ", new[] { this.Class, GetValidationClasses() })}""");
            output.Content.AppendHtml($@"value=""{HttpUtility.HtmlEncode(Question.DefaultValue)}""");
            output.Content.AppendHtml($@"data-defaultvalue=""{HttpUtility.HtmlEncode(Question.DefaultValue)}""");
            output.Content.AppendHtml($@"data-inputtype=""date""");
            output.Content.AppendHtml($@"type=""text""");
            // The id is passed to onBlur in "N" format, matching the element ids used elsewhere.
            output.Content.AppendHtml($@"ng-blur=""onBlur('{Question.Id:N}')""");
            if (Question.DisplayOnly)
            {
                output.Content.AppendHtml("readonly ");
            }
            output.Content.AppendHtml($@"itx-ro-datetimepicker=""formData.f_{Question.Id:N}""");
            if (dateConfiguration != null)
            {
                // The rule name is always written when a configuration exists; the extra
                // attributes depend on which constraint is selected.
                output.Content.AppendHtml($@"data-rule-name=""{dateConfiguration.SelectedDateConstraint}""");
                if (dateConfiguration.SelectedDateConstraint == "RelativeDateRange")
                {
                    // The relative range is given as a day offset plus the number of days after
                    // that start.
                    output.Content.AppendHtml($@"data-rule-offset=""{dateConfiguration.RelativeStartOffsetInDays}""");
                    output.Content.AppendHtml($@"data-rule-numdays=""{dateConfiguration.NumberOfDaysAfterRelativeStart}""");
                }
                else if (dateConfiguration.SelectedDateConstraint == "AbsoluteDateRange")
                {
                    // The limit flags are written lowercased; the dates use the "s" sortable
                    // format, yyyy-MM-ddTHH:mm:ss.
                    output.Content.AppendHtml($@"data-rule-earliest=""{dateConfiguration.LimitEarliestDate.ToString().ToLower()}""");
                    output.Content.AppendHtml($@"data-rule-latest=""{dateConfiguration.LimitLatestDate.ToString().ToLower()}""");
                    output.Content.AppendHtml($@"data-rule-startdate=""{dateConfiguration.StartDate.ToString("s")}""");
                    output.Content.AppendHtml($@"data-rule-enddate=""{dateConfiguration.EndDate.ToString("s")}""");
                    output.Content.AppendHtml($@"datetimepickerrange=""true""");
                }

                if (dateConfiguration.ShowTimePicker)
                {
                    output.Content.AppendHtml($@"itx-ro-datetimepicker-showtimepart=""true""");
                }
            }
            output.Content.AppendHtml($@" />");

            return ValidationAttributesAdded;
        }

        /// <summary>
        /// Chooses between a single-line input and a six-row textarea, then adds the length,
        /// content-type and password settings. The model is initialized from the JS-escaped default
        /// value.
        /// </summary>
        private void RenderStringField(TagHelperOutput output)
        {
            StringFieldConfiguration stringConfiguration = (StringFieldConfiguration)Question.Configuration;
            // validate input type configuration
            string inputType = "text";
            // && binds tighter than ||, so an input is used when the length is limited to at most
            // 256, or a content constraint other than AnyString is set, or the value is hidden.
            // For example, limit 500 with AnyString gives a textarea, and limit 100 gives an
            // input. A null configuration always gives a textarea.
            if (stringConfiguration != null && (stringConfiguration.LimitStringLength && stringConfiguration.MaximumLength <= 256 || !string.IsNullOrEmpty(stringConfiguration.SelectedContentConstraint) && stringConfiguration.SelectedContentConstraint != "AnyString" || stringConfiguration.IsHideString))
            {
                // text according to content and length
                output.TagName = "input";
                output.Attributes.Add("value", Question.DefaultValue);
                output.Attributes.Add("data-inputtype", "text");
            }
            else
            {
                // textarea
                output.TagName = "textarea";
                output.Attributes.Add("rows", 6);
                // The default becomes the textarea's text. The cast requires DefaultValue to be a
                // string or null.
                output.Content.Append((string)Question.DefaultValue);
            }

            // validation stuff
            if (Question.ExternalValidationScriptId != null)
            {
                // With an external validation script, the model updates only on blur, so the
                // script does not run on every keystroke.
                output.Attributes.Add("ng-model-options", @"{ updateOn: 'blur' }");
            }
            if (Question.DisplayOnly)
            {
                output.Attributes.Add("readonly", "");
            }
            if (stringConfiguration != null)
            {
                if (stringConfiguration.LimitStringLength)
                {
                    output.Attributes.Add("minlength", stringConfiguration.MinimumLength);
                    output.Attributes.Add("maxlength", stringConfiguration.MaximumLength);
                    // The combined rule repeats both limits, e.g. minimum 0 and maximum 100 give
                    // "0,100".
                    output.Attributes.Add("rangelength", $"{stringConfiguration.MinimumLength},{stringConfiguration.MaximumLength}");
                }

                if (stringConfiguration.SelectedContentConstraint == "EmailAddress")
                {
                    inputType = "email";
                }
                else
                {
                    inputType = "text";
                }

                if (stringConfiguration.SelectedContentConstraint == "RegularExpression")
                {
                    // The pattern is HTML-encoded before being stored in the attribute.
                    output.Attributes.Add("regexvalidation", HttpUtility.HtmlEncode(stringConfiguration.RegularExpression));
                    output.Attributes.Add("regexvalidation-message", stringConfiguration.RegularExpressionToolTip);
                }

                // password
                if (stringConfiguration.IsHideString)
                {
                    // Hidden strings override the email type, and autocomplete is switched off.
                    inputType = "password";
                    output.Attributes.Add("autocomplete", "off");
                }
            }

            output.Attributes.Add("data-defaultvalue", Question.DefaultValue);
            output.Attributes.Add("type", inputType);

            // default value
            if (Question.DefaultValue != null)
            {
                // The default is placed inside single quotes in the Angular expression, so
                // EscapeJsString must escape quotes and backslashes. For example, It's gives
                // 'It\'s'.
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = '{EscapeJsString(Question.DefaultValue.ToString())}'");
            }
            else
            {
                output.Attributes.Add("ng-init", $"formData.f_{Question.Id.ToString("N")} = ''");
            }
        }

        /// <summary>
        /// Builds the hidden input that holds the model, name, id and validation for the date and
        /// MP list fields; their visible controls only display the value. The caller passes the
        /// localized fallback text used when the question has no external validation message.
        /// </summary>
        private IHtmlContent BuildHiddenInput(string externalValidationFailedText)
        {
            var content = new HtmlContentBuilder();
            content.SetHtmlContent($@"<input type=""hidden"" class=""{this.GetValidationClasses()}"" data-defaultvalue=""{HttpUtility.HtmlEncode(Question.DefaultValue)}"" name=""{$"f_{Question.Ordinal.ToString()}"}"" id=""{Question.Id.ToString("N")}"" ng-model=""{$"formData.f_{Question.Id.ToString("N")}"}"" data-questionordinal=""{Question.Ordinal}"" data-outname=""{Question.AddressableOutputs.Keys.FirstOrDefault()}"" {(Question.Optional ? "" : "required")}");
            if (Question.ExternalValidationScriptId != null)
            {
                content.AppendHtml(" externalvalidation=\"" + Question.Id.ToString("N") + "\"");
                content.AppendHtml(" externalvalidation-message=\"" + HttpUtility.HtmlEncode(String.IsNullOrEmpty(Question.ExternalValidationMessage) ? externalValidationFailedText : Question.ExternalValidationMessage) + "\"");
            }
            if (Question.DefaultValueScriptId != null)
            {
                content.AppendHtml(" itx-defaultvaluefromscript=\"" + Question.DefaultValueScriptId.Value.ToString("N") + "\"");
                content.AppendHtml(" itx-defaultvaluefromscript-updateon=\"" + Question.DefaultValueScriptUpdateOn + "\"");
            }
            content.AppendHtml(" />");
            return content;
        }

        private static string EscapeJsString(string value)
        {
            // Backslashes must be doubled before quotes are escaped. Done the other way round,
            // It's would become It\'s and then It\\'s, which ends the JS string at the quote. A
            // null value throws.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Builds a space-separated validation class list: "required" for non-optional questions,
        /// plus one class for known string content constraints. For example, required with
        /// EmailAddress gives "required email", optional with URL gives "url", and required with a
        /// regular expression gives "required". Non-string configurations only ever get "required"
        /// or an empty string.
        /// </summary>
        private string GetValidationClasses()
        {
            // add validation and behavior stuff
            string validation = Question.Optional ? "" : "required ";
            if (Question.Configuration is StringFieldConfiguration)
            {
                // extracting and applying validation classes
                StringFieldConfiguration config = (StringFieldConfiguration)Question.Configuration;
                switch (config.SelectedContentConstraint)
                {
                    case "EmailAddress":
                        validation += "email";
                        break;
                    case "URL":
                        validation += "url";
                        break;
                    case "PhoneNumber":
                        validation += "phonenumber";
                        break;
                    case "InternationalPhoneNumber":
                        validation += "internationalphonenumber";
                        break;
                    case "RegularExpression":
                        validation = validation ?? "";
                        break;
                    default:
                        validation = validation ?? "";
                        break;
                }
            }

            // Trim removes the trailing space of "required " when no constraint class follows.
            return validation.Trim();
        }
    }
}
