// Stand-in for Aspose.Pdf (not served here): the members src/ calls. PdfPig reads and merges the PDF,
// DocumentFormat.OpenXml writes the .docx, System.Drawing draws the PNG (the plain renderer: the page's
// words in black on white). The .doc output is plain RTF, standing in for binary Word 97.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace Aspose.Pdf
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        /// <summary>
        /// Every call throws here, whatever name is passed, whereas Aspose.Pdf's License loads and
        /// applies the named licence.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.Pdf.");
        }
    }

    public class Document
    {
        internal byte[] Bytes;

        public Document(string fileName) : this(File.ReadAllBytes(fileName)) { }

        public Document(Stream stream) : this(Streams.ReadAll(stream)) { }

        Document(byte[] bytes)
        {
            Bytes = bytes;
            using (PdfDocument.Open(Bytes)) { }
        }

        public PageCollection Pages
        {
            get { return new PageCollection(this); }
        }

        public void Save(string outputFileName)
        {
            File.WriteAllBytes(outputFileName, Bytes);
        }

        /// <summary>
        /// Only Format is read from the options here: Mode and RecognizeBullets have no effect,
        /// unlike Aspose.Pdf, where they steer how the layout is recognised. The output holds each
        /// page's text lines only, without the fonts, images, tables or positions that Aspose.Pdf
        /// carries over.
        /// </summary>
        public void Save(string outputFileName, DocSaveOptions options)
        {
            List<List<string>> pages;
            using (PdfDocument pdf = PdfDocument.Open(Bytes))
                pages = pdf.GetPages().Select(Lines).ToList();
            if (options.Format == DocSaveOptions.DocFormat.DocX)
                SaveDocx(outputFileName, pages);
            else
                File.WriteAllText(outputFileName, Rtf(pages), Encoding.ASCII);
        }

        static void SaveDocx(string fileName, List<List<string>> pages)
        {
            using (WordprocessingDocument docx = WordprocessingDocument.Create(fileName, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var body = new W.Body();
                for (int i = 0; i < pages.Count; i++)
                {
                    if (i > 0)
                        body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                    foreach (string line in pages[i])
                        body.Append(new W.Paragraph(new W.Run(new W.Text(line) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
                }
                docx.AddMainDocumentPart().Document = new W.Document(body);
            }
        }

        static string Rtf(List<List<string>> pages)
        {
            var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Helvetica;}}\\f0\\fs20\r\n");
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0) rtf.Append("\\page\r\n");
                foreach (string line in pages[i])
                {
                    foreach (char c in line)
                    {
                        if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                        else if (c < 0x80) rtf.Append(c);
                        else rtf.Append("\\u").Append((int)(short)c).Append('?');
                    }
                    rtf.Append("\\par\r\n");
                }
            }
            return rtf.Append('}').ToString();
        }

        /// <summary>The page's words grouped into lines, top to bottom, each line left to right.</summary>
        internal static List<string> Lines(UglyToad.PdfPig.Content.Page page)
        {
            var lines = new List<List<Word>>();
            foreach (Word word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
            {
                List<Word> last = lines.LastOrDefault();
                if (last != null && Math.Abs(last[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < Math.Max(2, word.BoundingBox.Height / 2))
                    last.Add(word);
                else
                    lines.Add(new List<Word> { word });
            }
            return lines.Select(l => string.Join(" ", l.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList();
        }
    }

    public class Page
    {
        internal readonly Document Document;
        internal readonly int Number;

        internal Page(Document document, int number)
        {
            Document = document;
            Number = number;
        }
    }

    public class PageCollection
    {
        readonly Document document;

        internal PageCollection(Document document)
        {
            this.document = document;
        }

        /// <summary>1-based, as in PDF page numbers.</summary>
        public Page this[int index]
        {
            get
            {
                using (PdfDocument pdf = PdfDocument.Open(document.Bytes))
                    if (index < 1 || index > pdf.NumberOfPages)
                        throw new IndexOutOfRangeException("Page " + index + " is not in the document.");
                return new Page(document, index);
            }
        }

        /// <summary>
        /// ExtractionOptions is not read in this stub, so FormattingMode has no effect. The text is
        /// rebuilt from word positions by Lines, with pages joined by CRLF.
        /// </summary>
        public void Accept(Text.TextAbsorber absorber)
        {
            using (PdfDocument pdf = PdfDocument.Open(document.Bytes))
                absorber.Text = string.Join("\r\n", pdf.GetPages().Select(p => string.Join("\r\n", Document.Lines(p))));
        }

        /// <summary>Appends the other document's pages.</summary>
        public void Add(PageCollection pages)
        {
            document.Bytes = PdfMerger.Merge(new[] { document.Bytes, pages.document.Bytes });
        }
    }

    public class DocSaveOptions
    {
        public enum RecognitionMode { Textbox, Flow }
        public enum DocFormat { Doc, DocX }

        public RecognitionMode Mode { get; set; }
        public bool RecognizeBullets { get; set; }
        public DocFormat Format { get; set; }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextExtractionOptions
    {
        public enum TextFormattingMode { Pure }

        public TextFormattingMode FormattingMode { get; set; }
    }

    public class TextAbsorber
    {
        public TextAbsorber()
        {
            ExtractionOptions = new TextExtractionOptions();
        }

        public TextExtractionOptions ExtractionOptions { get; set; }
        public string Text { get; internal set; }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        internal readonly int Dpi;

        public Resolution(int dpi)
        {
            Dpi = dpi;
        }
    }

    /// <summary>The plain renderer: a white page of the PDF page's size at the resolution, its words drawn in black.</summary>
    public class PngDevice
    {
        readonly Resolution resolution;

        public PngDevice(Resolution resolution)
        {
            this.resolution = resolution;
        }

        public void Process(Page page, Stream output)
        {
            using (PdfDocument pdf = PdfDocument.Open(page.Document.Bytes))
            {
                UglyToad.PdfPig.Content.Page source = pdf.GetPage(page.Number);
                float scale = resolution.Dpi / 72f;
                using (var bitmap = new Bitmap((int)Math.Round(source.Width * scale), (int)Math.Round(source.Height * scale)))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    foreach (Word word in source.GetWords())
                    {
                        float size = Math.Max(1f, (float)word.BoundingBox.Height * scale);
                        using (var font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                            g.DrawString(word.Text, font, Brushes.Black, (float)word.BoundingBox.Left * scale, (float)(source.Height - word.BoundingBox.Top) * scale);
                    }
                    bitmap.Save(output, ImageFormat.Png);
                }
            }
        }
    }
}
