/*
 * Razor tag helpers for form controls, each bound to one itx-* element through HtmlTargetElement.
 * Each class overrides ControlType with its FormControlTypeEnum member and adds the options for
 * that control as properties that Razor fills from element attributes. None of these classes
 * overrides Process, so whatever is rendered depends on how the FormControlTagHelper base uses
 * ControlType and these values. UserPickerControlTagHelper specializes
 * InstancePickerControlTagHelper: it presets the icon and grid columns and pins the class id to
 * the domain user class.
 */
using System;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement.Common;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    [HtmlTargetElement("itx-stringcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class StringControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.String;

        public bool Multiline { get; set; }

        /// <summary>
        /// Without a max-length attribute the limit stays at 2048.
        /// </summary>
        public int MaxLength { get; set; } = 2048;

        public bool ParseUrl { get; set; }

        public int Delay { get; set; }
    }

    [HtmlTargetElement("itx-htmlcontentcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class HtmleditorControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.Htmleditor;
    }

    [HtmlTargetElement("itx-enumcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class EnumControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.Enum;

        /// <summary>
        /// Defaults to true, so the full path is shown unless the element sets this attribute to
        /// false.
        /// </summary>
        public bool ShowFullpath { get; set; } = true;
    }

    [HtmlTargetElement("itx-userpickercontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class UserPickerControlTagHelper : InstancePickerControlTagHelper
    {
        /// <summary>
        /// Kept so the constructor can resolve the SDK service from the current request's services.
        /// </summary>
        protected IHttpContextAccessor httpContextAccessor;
        protected ISdkService sdkService;
        
        /// <summary>
        /// Razor constructs the tag helper first and then binds the element's attributes. The
        /// values set here are therefore defaults, and matching attributes on the element replace
        /// them.
        /// </summary>
        public UserPickerControlTagHelper(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            // The service must be resolved before Columns is built, because the column titles come
            // from its GlobalLocalizer.
            this.sdkService = this.httpContextAccessor.GetService<ISdkService>();

            CssIconClass = "iconUser";
            // Builds a script-style array literal with three columns. The first is
            // DisplayName.Value, sorted ascending at priority 0. The second is UserName.Value. The
            // third is the instance class display name, with sorting turned off. The localized
            // titles are concatenated straight into the quoted text.
            Columns = "[{ field: \"DisplayName.Value\", type: \"string\", sort: { priority: 0, direction: 'asc' }, title: \"" + sdkService.GlobalLocalizer["DisplayName"] + "\" },{ field: \"UserName.Value\", type: \"string\", title: \"" + sdkService.GlobalLocalizer["UserName"] + "\" }, { field: \"$Class$.DisplayName\", enableSorting: false, title: \"" + sdkService.GlobalLocalizer["Type"] + "\" }]";
        }

        /// <summary>
        /// The getter always returns the domain user class id. A classortypeprojectionid attribute
        /// is still written to the base property, but reads here never return it.
        /// </summary>
        public override Guid ClassOrTypeProjectionId { get => Constants.Class_System_Domain_User; set => base.ClassOrTypeProjectionId = value; }
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.InstancePicker;
    }

    [HtmlTargetElement("itx-instancepickercontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class InstancePickerControlTagHelper : FormControlTagHelper
    {
        public virtual string Columns { get; set; }
        public string Alias { get; set; }
        public bool UseGlobalOperator { get; set; }

        /// <summary>
        /// The explicit names keep these attributes as single lowercase words. Properties without
        /// HtmlAttributeName use Razor's default kebab-case mapping, so UseGlobalOperator becomes
        /// use-global-operator.
        /// </summary>
        [HtmlAttributeName("isprojection")]
        public bool Isprojection { get; set; }
        [HtmlAttributeName("classortypeprojectionid")]
        public virtual Guid ClassOrTypeProjectionId { get; set; }
        [HtmlAttributeName("cssiconclass")]
        public virtual string CssIconClass { get; set; }
    
        public string Filter { get; set; }

        public override FormControlTypeEnum ControlType => FormControlTypeEnum.InstancePicker;

    }

    [HtmlTargetElement("itx-datetimecontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class DateTimeControlTagHelper : FormControlTagHelper
    {
        public string ValidateDateless { get; set; }
        public string LinkedMindate { get; set; }
        public bool ShowTimePart { get; set; }
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.DateTime;
    }

    [HtmlTargetElement("itx-checkboxcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class CheckBoxControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.CheckBox;

        public bool ShowEmptyLabel { get; set; }
    }

    [HtmlTargetElement("itx-gridpickercontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class GridPickerControlTagHelper : FormControlTagHelper
    {
        /// <summary>
        /// By default this is bound from the target-class attribute.
        /// </summary>
        public Guid TargetClass { get; set; }
        public bool AvailibleShow { get; set; }
        public string AvailibleHeader { get; set; }
        public string AvailibleMethod { get; set; }
        public string Orderby { get; set; }
        public bool Istyperojection { get; set; }

        [HtmlAttributeName("delayload")]
        public bool DelayLoad { get; set; }

        /// <summary>
        /// Defaults to true, so popups open in a new tab unless popup-newtab="false" is set.
        /// </summary>
        [HtmlAttributeName("popup-newtab")]
        public bool PopupInNewTab { get; set; } = true;

        /// <summary>
        /// The delayload-* attributes carry the type projection and alias that go with the
        /// delayload flag.
        /// </summary>
        [HtmlAttributeName("delayload-typeprojection")]
        public Guid DelayLoadTypeProjection { get; set; }

        [HtmlAttributeName("delayload-alias")]
        public string DelayLoadAlias { get; set; }

        [HtmlAttributeName("default-class")]
        public Guid DefaultClassId { get; set; }

        [HtmlAttributeName("do-not-preload")]
        public bool DoNotPreload { get; set; }

        /// <summary>
        /// This is a single string, so any list of class ids arrives unparsed here.
        /// </summary>
        [HtmlAttributeName("pinned-classids")]
        public string PinnedClassids { get; set; }

        public override FormControlTypeEnum ControlType => FormControlTypeEnum.GridPicker;
    }

    [HtmlTargetElement("itx-attachmentsdropdowncontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class AttachmentsDropdownControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.AttachmentsDropdown;
    }

    [HtmlTargetElement("itx-attachmentsgridcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class AttachmentsGridControlTagHelper : FormControlTagHelper
    {
        public bool HideComments { get; set; }
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.AttachmentsGrid;
        public string AddedbyAlias { get; set; }
    }

    [HtmlTargetElement("itx-userinputcontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class UserInputControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.UserInput;
    }

    [HtmlTargetElement("itx-languagepicker", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class LanguagePickerControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.LanguagePicker;

        public bool Uselanguagename { get; set; }
    }

    [HtmlTargetElement("itx-numbercontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class NumberControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.Number;

        /// <summary>
        /// Null means the attribute was left out, which is distinct from an explicit 0 bound.
        /// </summary>
        public double? Min { get; set; }

        public double? Max { get; set; }
        
        /// <summary>
        /// Defaults to 0 when the attribute is left out.
        /// </summary>
        public int Decimals { get; set; }

        public string Currency { get; set; }
    }

    [HtmlTargetElement("itx-gridviewercontrol", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class GridViewerControlTagHelper : FormControlTagHelper
    {
        public override FormControlTypeEnum ControlType => FormControlTypeEnum.GridViewer;

        /// <summary>
        /// By default this is bound from the typeprojection attribute, alongside the alias
        /// attribute.
        /// </summary>
        public Guid Typeprojection { get; set; }

        public string Alias { get; set; }
    }
}
