using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    /// <summary>
    /// Renders the action log
    /// </summary>
    [HtmlTargetElement("itx-actionlog", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class ActionLogTagHelper : TagHelper
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISdkService sdkService;
        
        /// <summary>
        /// The property name of the system part of the action log
        /// </summary>
        public string SystemLog { get; set; }

        /// <summary>
        /// The property name of the user input area of the action log
        /// </summary>
        public string UserLog { get; set; }

        /// <summary>
        /// The property name of the analyst input area of the action log
        /// </summary>
        public string AnalystLog { get; set; }

        /// <summary>
        /// The view mode
        /// </summary>
        public ViewModeEnum ViewMode { get; set; }

        /// <summary>
        /// Force to not show the action log
        /// </summary>
        public bool? HideActionLog { get; set; }

        /// <summary>
        /// The property name of the attachment
        /// </summary>
        public string Attachments { get; set; }

        /// <summary>
        /// The constructor
        /// </summary>
        public ActionLogTagHelper
        (
            IHttpContextAccessor httpContextAccessor
        )
        {
            this.httpContextAccessor = httpContextAccessor;
            // ISdkService is resolved once, when the tag helper is created.
            this.sdkService = httpContextAccessor.GetService<ISdkService>();
        }

        /// <summary>
        /// Renders a div for the client-side itx-action-log directive. Each property name gets
        /// "formContext." prepended, so "ActionLog" becomes "formContext.ActionLog", and an unset
        /// name gives just "formContext.".
        /// </summary>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            output.TagName = "div";

            //Handle Angular
            output.Attributes.Add("itx-action-log", ViewMode);

            output.Attributes.SetAttribute("system-log", "formContext." + SystemLog);

            // When HideActionLog is true, system entries are skipped; when it is false, they are
            // always shown. When it is unset, they are skipped only if the EndUser or Analyst
            // settings matching ViewMode hide action-log entries. Other view modes always show
            // them.
            if (!(HideActionLog.HasValue ? !HideActionLog.Value :
                ((ViewMode != ViewModeEnum.EndUser || !sdkService.PortalSettings.EndUserPortalSettings.HideActionLogEntries))
                    && (ViewMode!=ViewModeEnum.Analyst || !sdkService.PortalSettings.AnalystPortalSettings.HideActionLogEntries)))
            {
                output.Attributes.SetAttribute("system-log-skip", "true");
            }
            
            output.Attributes.SetAttribute("user-log", "formContext." + UserLog);
            output.Attributes.SetAttribute("analyst-log", "formContext." + AnalystLog);
            
            output.Attributes.SetAttribute("attachments", "formContext." + Attachments);

            // Start and end tags are always written, even when the element is self-closed in
            // markup.
            output.TagMode = TagMode.StartTagAndEndTag;
        }
    }
}
