/*
 * Builds a complete printable HTML page from notification template messages. The messages are
 * produced for Model.TemplateId, the culture named by Model.LanguageName and Model.InstanceIds.
 * Each message body is followed by a page-break div. The encoded subjects, joined by ";", form the
 * page title, and AutoPrint adds an onload call to window.print. The tag name is cleared, so a
 * null message list leaves no output at all.
 */
namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using System;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;
    using Models.SDK;
    using System.Globalization;
    using System.Net;

    [HtmlTargetElement("itx-powerprint", TagStructure = TagStructure.WithoutEndTag)]
    public class PowerPrintTageHelper : TagHelper
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISdkService sdkService;

        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }
        
        public PowerPrintModel Model { get ; set ; }

        

        public PowerPrintTageHelper(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            sdkService = this.httpContextAccessor.GetService<ISdkService>();
        }

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            bool autoPrint = false;
            var printoptions = "";
            NotificationTemplateModel n = new NotificationTemplateModel(sdkService);
             // An unknown LanguageName makes the CultureInfo constructor throw before any output
             // is produced.
             var messages = n.ProcessMessageTemplate(Model.TemplateId, new CultureInfo(Model.LanguageName), Model.InstanceIds);
            output.TagName = "";

            if (messages!=null)
            {
                string a = "";
                string tempSubject = "";
                foreach (var m in messages)
                {
                    // HTML bodies are inserted as they are. Plain-text bodies are encoded and
                    // shown as a heading plus a preformatted block.
                    String content = m.Body;
                    if (!m.IsBodyHtml)
                    {
                        content = "<h2>" + WebUtility.HtmlEncode(m.Subject) + "</h2><br/><pre>" + WebUtility.HtmlEncode(content) + "</pre>";
                    }
                    // The separator goes only between subjects, so "A" and "B" give the title
                    // "A;B".
                    if(!string.IsNullOrEmpty(tempSubject))
                    {
                        tempSubject = tempSubject + ";";
                    }
                    tempSubject = tempSubject + WebUtility.HtmlEncode(m.Subject);
                    // Every message, including the last one, is followed by a page break.
                    a = a + content + "<div style='page-break-after: always;'></div>";
                }
                if (Model.AutoPrint == true)
                    a = "<body onload=\"window.print();\">" + a + "</body>";
                else
                    a = "<body>" + a + "</body>";

                // The whole page replaces the content, and the charset is declared as UTF-8.
                string fullPage = "<html><head><title>"+ tempSubject + "</title><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></head>" + a + "</html>";
                output.Content.SetHtmlContent(fullPage);
            }
        }
    }
}
