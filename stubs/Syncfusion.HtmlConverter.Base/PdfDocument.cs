// Stands in for Syncfusion.Pdf.PdfDocument and Syncfusion.Pdf.Graphics.PdfMargins (Syncfusion PDF library), as
// PowerPrintController saves the converter's result: a minimal PDF 1.4 writer that sets the text's lines in
// Courier 10 pt on A4 pages, wrapping long lines and starting a new page when one is full.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Graphics
{
    public class PdfMargins
    {
        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }

        public float All
        {
            set { Left = Top = Right = Bottom = value; }
        }
    }
}

namespace Syncfusion.Pdf
{
    public class PdfDocument : IDisposable
    {
        private const float PageWidth = 595, PageHeight = 842, FontSize = 10, Leading = 12, CharWidth = 6;

        private readonly List<List<string>> pages = new List<List<string>>();

        internal PdfDocument(IEnumerable<List<string>> textPages, PdfMargins margins)
        {
            Margins = margins;
            int width = Math.Max(1, (int)((PageWidth - margins.Left - margins.Right) / CharWidth));
            int height = Math.Max(1, (int)((PageHeight - margins.Top - margins.Bottom) / Leading));
            foreach (List<string> textPage in textPages)
            {
                List<string> lines = textPage.SelectMany(line => Wrap(line, width)).ToList();
                do
                {
                    pages.Add(lines.Take(height).ToList());
                    lines = lines.Skip(height).ToList();
                }
                while (lines.Count > 0);
            }
        }

        private PdfMargins Margins { get; }

        /// <summary>Breaks a line at the last space that fits, or inside a word longer than the line.</summary>
        private static IEnumerable<string> Wrap(string line, int width)
        {
            while (line.Length > width)
            {
                int cut = line.LastIndexOf(' ', width);
                cut = cut > 0 ? cut : width;
                yield return line.Substring(0, cut);
                line = line.Substring(cut).TrimStart();
            }
            yield return line;
        }

        public void Save(Stream stream)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"
            };
            foreach (List<string> page in pages)
            {
                var content = new StringBuilder();
                content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} TL {2} {3} Td\n", FontSize, Leading, Margins.Left, PageHeight - Margins.Top - FontSize);
                foreach (string line in page)
                {
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", PageWidth, PageHeight, objects.Count + 2));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            // Every character written is below 256, one byte each, so string lengths are byte offsets.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            byte[] bytes = pdf.ToString().Select(c => (byte)c).ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A PDF string's text: Latin-1 letters as they are (WinAnsi has them at the same codes), others as '?'.</summary>
        private static string Escape(string line)
        {
            var escaped = new StringBuilder();
            foreach (char c in line)
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    escaped.Append('\\').Append(c);
                }
                else
                {
                    escaped.Append((c >= ' ' && c <= '~') || (c >= '\u00a0' && c <= '\u00ff') ? c : '?');
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Syncfusion's Close(true) closes the document and frees its resources; this stub holds
        /// nothing but its page text, so Close and Dispose do nothing, and the document can still
        /// be saved afterwards.
        /// </summary>
        public void Close(bool completely)
        {
        }

        public void Dispose()
        {
        }
    }
}
