// Stands in for the HTML rendering of Syncfusion's HTML to PDF converter: the text of an HTML document, as
// pages of lines. Head, script and style elements are left out; block elements and <br> end lines; <pre>
// keeps its line breaks; a page-break-after element ends a page.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Syncfusion.HtmlConverter
{
    internal static class HtmlText
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        internal static List<List<string>> ToPages(string html)
        {
            html = Regex.Replace(html ?? "", @"<!--.*?-->|<(head|script|style)\b.*?</\1\s*>", "", Options);
            // A page that a break leaves empty (after the last element, say) is not printed, unless it is the only one.
            List<List<string>> pages = Regex.Split(html, @"<[^>]*page-break-after\s*:\s*always[^>]*>", Options).Select(ToLines).ToList();
            return pages.Where((page, i) => page.Count > 0 || (i == 0 && pages.All(p => p.Count == 0))).ToList();
        }

        private static List<string> ToLines(string html)
        {
            // Outside <pre> white space folds into one space; inside it, line breaks stay.
            string text = string.Concat(Regex.Split(html, @"(<pre\b.*?</pre\s*>)", Options).Select(part =>
                part.StartsWith("<pre", System.StringComparison.OrdinalIgnoreCase)
                    ? "\n" + Regex.Replace(part, @"\r?\n", "<br>") + "\n"
                    : Regex.Replace(part, @"\s+", " ")));
            text = Regex.Replace(text, @"<br\b[^>]*>|</?(p|div|h[1-6]|li|ul|ol|tr|table|hr|pre|blockquote|title)\b[^>]*>", "\n", Options);
            text = Regex.Replace(text, @"</t[dh]\s*>", " ", Options);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", ""));
            var lines = new List<string>();
            foreach (string line in text.Split('\n').Select(l => l.Trim()))
            {
                // One empty line at most between paragraphs, none at the start.
                if (line.Length > 0 || (lines.Count > 0 && lines[lines.Count - 1].Length > 0))
                {
                    lines.Add(line);
                }
            }
            return lines;
        }
    }
}
