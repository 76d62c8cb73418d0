// Stands in for Syncfusion.HtmlConverter.HtmlToPdfConverter, IHtmlConverterSettings, IEConverterSettings and
// AspectRatio (Syncfusion HTML to PDF converter), as PowerPrintController.CreatePdfFile uses them: a plain
// renderer that lays out the HTML's text (HtmlText) on PDF pages.
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.HtmlConverter
{
    public enum AspectRatio
    {
        FitPageSize
    }

    public interface IHtmlConverterSettings
    {
        /// <summary>Text is laid out to the page's width whatever the ratio.</summary>
        AspectRatio AspectRatio { get; set; }

        PdfMargins Margin { get; set; }

        /// <summary>Links are written as their text.</summary>
        bool EnableHyperLink { get; set; }

        /// <summary>Scripts are never run: script elements are left out.</summary>
        bool EnableJavaScript { get; set; }
    }

    public class IEConverterSettings : IHtmlConverterSettings
    {
        public AspectRatio AspectRatio { get; set; }

        public PdfMargins Margin { get; set; } = new PdfMargins();

        public bool EnableHyperLink { get; set; }

        public bool EnableJavaScript { get; set; }

        /// <summary>Pages break at page-break elements and where a page is full, whatever this says.</summary>
        public bool AutoDetectPageBreak { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public IHtmlConverterSettings ConverterSettings { get; set; } = new IEConverterSettings();

        /// <summary>baseUrl resolves linked resources; a text renderer loads none.</summary>
        public PdfDocument Convert(string html, string baseUrl)
        {
            return new PdfDocument(HtmlText.ToPages(html), ConverterSettings.Margin ?? new PdfMargins());
        }
    }
}
