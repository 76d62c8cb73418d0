/*
 * Renders notification templates for one or more instances, either as a print page or as a
 * downloadable PDF. Pdf has NotificationTemplateModel process the template in the requested
 * culture. It merges the resulting messages into one HTML document with page breaks between them
 * and converts it with CreatePdfFile through Syncfusion's HTML-to-PDF converter. GetTemplates and
 * GetLanguages list templates and their cultures through the model built in the constructor.
 */
namespace obsaLin.ITSMPortal.Controllers.Shared
{
    #region using

    using obsaLin.ITSMPortal.Models.SDK;
    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    #endregion using

    public class PowerPrintController : Controller
    {
        private ISdkService sdkService;
        /// <summary>
        /// Built once per controller and shared by GetTemplates and GetLanguages; Pdf creates its
        /// own instance.
        /// </summary>
        private NotificationTemplateModel norificationModel;

        public PowerPrintController(ISdkService sdkService)
        {
            norificationModel = new NotificationTemplateModel(sdkService);
            this.sdkService = sdkService;

            // Runs on every construction, so the license is registered before any conversion in
            // CreatePdfFile.
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
        }

        public IActionResult Print(Guid templateId, Guid[] instanceId, string languageName, bool autoPrint = false)
        {
            return View("Print", new PowerPrintModel() { InstanceIds = instanceId, LanguageName = languageName, TemplateId = templateId, AutoPrint = autoPrint });
        }

        public IActionResult Pdf(Guid templateId, Guid[] instanceId, string languageName)
        {
            NotificationTemplateModel nftm = new NotificationTemplateModel(sdkService);
            // A null language name throws ArgumentNullException and an unknown one throws
            // CultureNotFoundException before any template is processed.
            var list = nftm.ProcessMessageTemplate(templateId, new CultureInfo(languageName), instanceId);

            if (list != null)
            {
                string payload = "";
                string subject = "";
                string fileName = "PowerPrint_";

                foreach (var mail in list)
                {
                    string mailbody = mail.Body;

                    // Plain-text bodies are HTML-encoded and wrapped as a subject heading over a
                    // pre block, so line breaks and spacing survive the conversion.
                    if (!mail.IsBodyHtml)
                    {
                        mailbody = "<h2>" + System.Net.WebUtility.HtmlEncode(mail.Subject) + "</h2><br/><pre>" + System.Net.WebUtility.HtmlEncode(mailbody) + "</pre>";
                    }

                    if (!string.IsNullOrEmpty(subject))
                    {
                        subject += ";";
                    }

                    subject += mail.Subject;

                    // Bodies are appended only while the payload has no "<body>" or "<html"
                    // marker. If the first message is a full HTML document, only it is rendered,
                    // while subjects and file name parts still collect for every message.
                    if ((!payload.Contains("<body>") && !payload.Contains("<html")))
                    {
                        payload += mailbody + "<div style='page-break-after: always;'></div>";
                    }

                    // Uses the message Id, or the instance Guid when Id is empty. Ids "IR12" and
                    // "IR13" give "PowerPrint_IR12_IR13_", which becomes
                    // "PowerPrint_IR12_IR13.pdf" after the trim below.
                    fileName += (string.IsNullOrEmpty(mail.Id) ? mail.InstanceId.ToString() : mail.Id) + "_";
                }

                // Fragments get a body and then an html shell whose title is the subjects joined
                // with ";". A payload that already holds its own document is left as it is.
                if ((!payload.Contains("<body>") && !payload.Contains("<html")))
                {
                    payload = "<body>" + payload + "</body>";
                }

                if ((!payload.Contains("<html")))
                {
                    payload = "<html><head><title>" + subject + "</title><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></head>" + payload + "</html>";
                }

                fileName = fileName.TrimEnd('_') + ".pdf";

                return File(CreatePdfFile(payload), System.Net.Mime.MediaTypeNames.Application.Pdf, fileName);
            }

            // No list from the model means no file is produced.
            return null;
        }

        public List<obsaLin.ITSMPortal.Shared.EMO.EMObject> GetTemplates(Guid instanceId)
        {
            return norificationModel.GetNotificationTemplatesFor(instanceId);
        }

        public List<obsaLin.ITSMPortal.Shared.EMO.EMObject> GetLanguages(Guid templateId)
        {
            return norificationModel.GetCultureFromTemplate(templateId);
        }

        /// <summary>
        /// Scripts are not run, links stay clickable, content is fitted to the page size and all
        /// margins are 40. Any converter failure surfaces as an ArgumentException naming
        /// htmlContent, with the original exception as the inner one.
        /// </summary>
        public Stream CreatePdfFile(string htmlContent)
        {
            try
            {
                // Initialize HTML to PDF converter 
                Syncfusion.HtmlConverter.HtmlToPdfConverter htmlConverter = new Syncfusion.HtmlConverter.HtmlToPdfConverter();
                htmlConverter.ConverterSettings.EnableJavaScript = false;

                htmlConverter.ConverterSettings.EnableHyperLink = true;

                //Aspect ratio
                htmlConverter.ConverterSettings.AspectRatio = Syncfusion.HtmlConverter.AspectRatio.FitPageSize;
                if (htmlConverter.ConverterSettings is Syncfusion.HtmlConverter.IEConverterSettings iesettings)
                {
                    // The IE-specific automatic page-break detection is switched off only when the
                    // settings object is of that type.
                    iesettings.AutoDetectPageBreak = false;
                }

                //Set margin for the PDF document  .
                htmlConverter.ConverterSettings.Margin = new Syncfusion.Pdf.Graphics.PdfMargins() { All = 40 };

                // Convert HTML to PDF
                using (Syncfusion.Pdf.PdfDocument document = htmlConverter.Convert(htmlContent, ""))
                {
                    var ms = new MemoryStream();
                    document.Save(ms);
                    document.Close(true);
                    // The stream is rewound so the file result reads the PDF from its first byte;
                    // the document is closed, but the stream stays open for the caller.
                    ms.Position = 0;

                    return ms;
                }

            } 
            catch (Exception ex)
            {

                throw new ArgumentException("Unable to convert to PDF", nameof(htmlContent), ex);
            }
        }
    }
}
