// Stands in for SautinSoft.RtfToHtml (RTF to HTML converter), as SdkService.RTfStreamToHtmlStatic uses it for
// knowledge articles and offering texts; RtfPipe does the conversion.
using System.IO;
using System.Text.RegularExpressions;
using RtfPipe;

namespace SautinSoft
{
    public class RtfToHtml
    {
        public enum eOutputFormat
        {
            Xhtml
        }

        public enum eEncoding
        {
            UTF_8
        }

        public enum eHtmlParts
        {
            BodyHtmlContent
        }

        public enum eHyperlinkTarget
        {
            Blank
        }

        public class CImageStyle
        {
            /// <summary>RtfPipe writes pictures into the HTML as data URIs.</summary>
            public bool IncludeImageInHtml { get; set; }
        }

        public class CTextStyle
        {
            /// <summary>RtfPipe writes its styles inline.</summary>
            public bool InlineCSS { get; set; }

            public eHyperlinkTarget HyperlinkTarget { get; set; }
        }

        /// <summary>The vendor's serial number: there is no licence to check here, so it is kept and not used.</summary>
        public string Serial { get; set; }

        /// <summary>RtfPipe writes HTML elements (void ones unclosed), which the portal puts into its pages.</summary>
        public eOutputFormat OutputFormat { get; set; }

        /// <summary>The result is a .NET string; the encoding matters to no caller here.</summary>
        public eEncoding Encoding { get; set; }

        /// <summary>RtfPipe writes the body's content, without html, head and body elements.</summary>
        public eHtmlParts HtmlParts { get; set; }

        public CImageStyle ImageStyle { get; } = new CImageStyle();

        public CTextStyle TextStyle { get; } = new CTextStyle();

        public string ConvertString(string rtf)
        {
            return OpenLinksInNewWindow(Rtf.ToHtml(rtf, new RtfHtmlSettings()));
        }

        /// <summary>
        /// The whole stream: SdkService hands over a MemoryStream it has just written, positioned at its end.
        /// </summary>
        public string ConvertString(Stream rtf)
        {
            if (rtf.CanSeek)
            {
                rtf.Position = 0;
            }
            return OpenLinksInNewWindow(Rtf.ToHtml(rtf, new RtfHtmlSettings()));
        }

        private string OpenLinksInNewWindow(string html)
        {
            return TextStyle.HyperlinkTarget == eHyperlinkTarget.Blank ? Regex.Replace(html, "<a (?![^>]*\\btarget=)", "<a target=\"_blank\" ") : html;
        }
    }
}
