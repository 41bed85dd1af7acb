// Stand-in for iTextSharp / XMLWorker (not served here), shared part: HTML read into paragraphs and tables, laid out on pages with PDFsharp over Debian's DejaVu fonts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace iTextSharp.text
{
    internal class DejaVuFontResolver : IFontResolver
    {
        private static readonly DejaVuFontResolver _instance = new DejaVuFontResolver();

        public static void Register()
        {
            GlobalFontSettings.FontResolver = _instance;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
        }
    }

    internal class TextBlock : IElement
    {
        public string Text;
        public bool Bold;
    }

    internal class TableBlock : IElement
    {
        public List<List<string>> Rows = new List<List<string>>();
        public List<bool> HeaderRows = new List<bool>();
    }

    internal static class HtmlBlocks
    {
        // Text outside tables becomes paragraphs (broken at block tags; <br> keeps empty lines); each top-level table becomes rows of cell texts.
        public static List<IElement> Parse(string html)
        {
            var blocks = new List<IElement>();
            var text = new StringBuilder();
            TableBlock table = null;
            int depth = 0;
            bool inCell = false;

            string Take()
            {
                var s = Regex.Replace(text.ToString(), @"\s+", " ").Trim();
                text.Clear();
                return s;
            }

            void EndCell()
            {
                var s = Take();
                if (inCell)
                    table.Rows[table.Rows.Count - 1].Add(s);
                inCell = false;
            }

            html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(html, @"<(/?)(\w+)[^>]*>|[^<]+|<"))
            {
                var tag = m.Groups[2].Value.ToLowerInvariant();
                var open = m.Groups[1].Length == 0;
                if (tag.Length == 0)
                    text.Append(WebUtility.HtmlDecode(m.Value));
                else if (tag == "table" && open && depth++ == 0)
                {
                    var s = Take();
                    if (s.Length > 0)
                        blocks.Add(new TextBlock { Text = s });
                    table = new TableBlock();
                    blocks.Add(table);
                }
                else if (tag == "table" && !open && --depth == 0)
                {
                    EndCell();
                    table = null;
                }
                else if (depth == 1 && (tag == "tr" || tag == "td" || tag == "th"))
                {
                    EndCell();
                    if (open && (tag == "tr" || table.Rows.Count == 0))
                    {
                        table.Rows.Add(new List<string>());
                        table.HeaderRows.Add(false);
                    }
                    // Attributes such as colspan and rowspan are ignored, so each td or th fills
                    // exactly one column, while XMLWorker honours them.
                    if (open && tag != "tr")
                    {
                        inCell = true;
                        table.HeaderRows[table.Rows.Count - 1] |= tag == "th";
                    }
                }
                else if (depth == 0 && Regex.IsMatch(tag, "^(br|p|div|li|h[1-6]|ul|ol|tr|hr)$"))
                {
                    var s = Take();
                    if (s.Length > 0 || tag == "br")
                        blocks.Add(new TextBlock { Text = s });
                }
                else
                    text.Append(' ');
            }
            var rest = Take();
            if (rest.Length > 0)
                blocks.Add(new TextBlock { Text = rest });
            return blocks;
        }
    }

    internal static class PdfLayout
    {
        private const double Padding = 2;

        // Writes the blocks on pages of the given size (points) within the margins; headers and bold texts in bold.
        public static void Write(List<IElement> blocks, Rectangle pageSize, float left, float right, float top, float bottom, Stream output)
        {
            DejaVuFontResolver.Register();
            var regular = new XFont("DejaVu Sans", 9);
            var bold = new XFont("DejaVu Sans", 9, XFontStyleEx.Bold);
            var lineHeight = regular.GetHeight();
            var width = pageSize.Width - left - right;
            var document = new PdfDocument();
            XGraphics gfx = null;
            double y = 0;

            void NewPage(double height)
            {
                if (gfx != null && y + height <= pageSize.Height - bottom)
                    return;
                gfx?.Dispose();
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(pageSize.Width);
                page.Height = XUnit.FromPoint(pageSize.Height);
                gfx = XGraphics.FromPdfPage(page);
                y = top;
            }

            NewPage(0);
            foreach (var block in blocks)
            {
                if (block is TextBlock text)
                {
                    var font = text.Bold ? bold : regular;
                    foreach (var line in Wrap(gfx, font, text.Text, width))
                    {
                        NewPage(lineHeight);
                        gfx.DrawString(line, font, XBrushes.Black, left, y, XStringFormats.TopLeft);
                        y += lineHeight;
                    }
                }
                else if (block is TableBlock table)
                {
                    var columns = table.Rows.Select(r => r.Count).DefaultIfEmpty(1).Max();
                    var cellWidth = width / System.Math.Max(columns, 1);
                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        var font = table.HeaderRows[r] ? bold : regular;
                        var cells = table.Rows[r].Select(c => Wrap(gfx, font, c, cellWidth - 2 * Padding)).ToList();
                        if (cells.Count == 0)
                            continue;
                        var height = cells.Max(c => c.Count) * lineHeight + 2 * Padding;
                        NewPage(height);
                        for (int c = 0; c < cells.Count; c++)
                        {
                            var x = left + c * cellWidth;
                            gfx.DrawRectangle(XPens.Gray, x, y, cellWidth, height);
                            for (int l = 0; l < cells[c].Count; l++)
                                gfx.DrawString(cells[c][l], font, XBrushes.Black, x + Padding, y + Padding + l * lineHeight, XStringFormats.TopLeft);
                        }
                        y += height;
                    }
                    y += lineHeight;
                }
            }
            gfx.Dispose();
            document.Save(output, false);
        }

        private static List<string> Wrap(XGraphics gfx, XFont font, string text, double width)
        {
            var lines = new List<string>();
            var line = "";
            foreach (var word in text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && gfx.MeasureString(candidate, font).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = candidate;
            }
            lines.Add(line);
            return lines;
        }
    }
}
