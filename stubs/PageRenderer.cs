// Stand-in: the plain renderer shared by the Words, Cells, Slides and Email stand-ins (Aspose's
// renderer is not rebuilt). Text is laid out as lines on pages of the document's own page size and
// margins: Helvetica 10 pt, 12 pt a line, about 5 pt a character for wrapping; a break item starts a
// page; a picture takes its height in lines. The PDF is written with PdfPig's PdfDocumentBuilder.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Aspose
{
    internal class PageFormat
    {
        public double Width = 612, Height = 792, Left = 72, Right = 72, Top = 72, Bottom = 72;
    }

    /// <summary>A paragraph of text, a picture (Image with Width/Height in points) or a page break.</summary>
    internal class PageItem
    {
        public string Text = "";
        public byte[] Image;
        public double Width, Height;
        public bool Break;
    }

    internal class RenderedPage
    {
        public PageFormat Format;
        public List<KeyValuePair<PageItem, double>> Items = new List<KeyValuePair<PageItem, double>>();
    }

    internal static class PageRenderer
    {
        public const double FontSize = 10, LineHeight = 12, CharWidth = 5;

        public static List<RenderedPage> Layout(IEnumerable<PageItem> items, PageFormat format)
        {
            var pages = new List<RenderedPage> { new RenderedPage { Format = format } };
            double y = 0, bottom = format.Height - format.Top - format.Bottom;
            int chars = Math.Max(1, (int)((format.Width - format.Left - format.Right) / CharWidth));
            Action newPage = () => { pages.Add(new RenderedPage { Format = format }); y = 0; };
            foreach (PageItem item in items)
            {
                if (item.Break) { newPage(); continue; }
                if (item.Image != null)
                {
                    double h = Math.Ceiling(item.Height / LineHeight) * LineHeight;
                    if (y + h > bottom && y > 0) newPage();
                    pages[pages.Count - 1].Items.Add(new KeyValuePair<PageItem, double>(item, y));
                    y += h;
                    continue;
                }
                foreach (string line in Wrap(item.Text ?? "", chars))
                {
                    if (y + LineHeight > bottom && y > 0) newPage();
                    pages[pages.Count - 1].Items.Add(new KeyValuePair<PageItem, double>(new PageItem { Text = line }, y));
                    y += LineHeight;
                }
            }
            return pages;
        }

        static IEnumerable<string> Wrap(string text, int chars)
        {
            foreach (string para in text.Replace("\r\n", "\n").Split('\n', '\r', '\v'))
            {
                string rest = para.Replace('\t', ' ');
                while (rest.Length > chars)
                {
                    int cut = rest.LastIndexOf(' ', chars);
                    if (cut <= 0) cut = chars;
                    yield return rest.Substring(0, cut);
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                yield return rest;
            }
        }

        public static byte[] Write(IEnumerable<RenderedPage> pages)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                foreach (RenderedPage page in pages)
                {
                    PageFormat f = page.Format;
                    PdfPageBuilder pb = builder.AddPage(f.Width, f.Height);
                    foreach (var entry in page.Items)
                    {
                        double top = f.Height - f.Top - entry.Value;
                        if (entry.Key.Image != null)
                            pb.AddPng(ToPng(entry.Key.Image), new PdfRectangle(f.Left, top - entry.Key.Height, f.Left + entry.Key.Width, top));
                        else if (entry.Key.Text.Trim().Length > 0)
                            pb.AddText(WinAnsi(entry.Key.Text), FontSize, new PdfPoint(f.Left, top - FontSize), font);
                    }
                }
                return builder.Build();
            }
        }

        static byte[] ToPng(byte[] image)
        {
            using (var input = new MemoryStream(image))
            using (var bitmap = new System.Drawing.Bitmap(input))
            using (var output = new MemoryStream())
            {
                bitmap.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }

        const string WinAnsiHigh = "\u20ac\u201a\u0192\u201e\u2026\u2020\u2021\u02c6\u2030\u0160\u2039\u0152\u017d\u2018\u2019\u201c\u201d\u2022\u2013\u2014\u02dc\u2122\u0161\u203a\u0153\u017e\u0178";

        /// <summary>The WinAnsi characters that PdfPig's Standard 14 Helvetica draws (it lacks some, such as à, ç, €).</summary>
        static readonly HashSet<char> Drawable = Probe();

        static HashSet<char> Probe()
        {
            var drawable = new HashSet<char>();
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                PdfPageBuilder page = builder.AddPage(100, 100);
                foreach (char c in Enumerable.Range(0x20, 0xe0).Select(i => (char)i).Where(c => c < 0x7f || c >= 0xa0).Concat(WinAnsiHigh))
                {
                    try
                    {
                        page.AddText(c.ToString(), FontSize, new PdfPoint(0, 0), font);
                        drawable.Add(c);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            return drawable;
        }

        /// <summary>
        /// A character outside WinAnsi, which the Standard 14 font cannot draw, becomes '?'; so does one
        /// the font lacks, unless it is a space (a no-break space becomes ' ') or an accented letter whose
        /// base letter is drawn (à becomes a).
        /// </summary>
        public static string WinAnsi(string text)
        {
            return new string(text.Select(c => Drawable.Contains(c) ? c : Base(c)).ToArray());
        }

        static char Base(char c)
        {
            if (char.IsWhiteSpace(c))
                return ' ';
            char letter = c.ToString().Normalize(System.Text.NormalizationForm.FormD)[0];
            return Drawable.Contains(letter) ? letter : '?';
        }
    }
}
