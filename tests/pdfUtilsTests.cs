/*
 * Checks the pdfUtils entry points on small PDFs that Fixtures.Pdf writes, one string array per
 * page. TwoPages supplies a two-page input whose known text drives the assertions on extraction,
 * PNG rendering, conversion to Word formats and concatenation. Results are read back with
 * System.Drawing, the OpenXml SDK and Fixtures.PdfPages.
 */
using System.IO;
using System.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.Linq;
using Xunit;

namespace TelleTec.Tests
{
    public class pdfUtilsTests
    {
        readonly string dir = Fixtures.Dir();

        string TwoPages()
        {
            // Page one holds two lines and page two one; each test writes its own in.pdf into dir.
            return Fixtures.Pdf(Path.Combine(dir, "in.pdf"), new[] { "First line", "Second line" }, new[] { "Page two" });
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            string errmsg = null;
            Assert.Equal(1, pdfUtils.Init("any.lic", ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ExtractText_WritesEveryPage()
        {
            string errmsg = "", output = Path.Combine(dir, "out.txt");
            Assert.Equal(0, pdfUtils.ExtractText(TwoPages(), output, ref errmsg));
            // Every line, across both pages, ends up on its own CRLF-separated line; trailing line
            // ends are ignored.
            Assert.Equal("First line\r\nSecond line\r\nPage two", File.ReadAllText(output).TrimEnd('\r', '\n'));
            Assert.Equal(1, pdfUtils.ExtractText(Path.Combine(dir, "missing.pdf"), output, ref errmsg));
        }

        [Fact]
        public void PdfToPngConvert_DrawsPageOneAt70Dpi()
        {
            string errmsg = "", output = Path.Combine(dir, "out.png");
            Assert.Equal(0, pdfUtils.PdfToPngConvert(TwoPages(), output, "", ref errmsg, 0, 1));
            using (var png = new Bitmap(output))
            {
                // Pixel size of page one as drawn at 70 dpi.
                Assert.Equal(new Size(595, 770), png.Size);
                // The words of the first line are drawn about 89 pt from the top, dark on white.
                int dark = Enumerable.Range(60, 120).Count(x => png.GetPixel(x, 84).GetBrightness() < 0.5f);
                Assert.True(dark > 0);
                Assert.Equal(Color.White.ToArgb(), png.GetPixel(300, 500).ToArgb());
            }
        }

        [Fact]
        public void Convert_ByOutputExtension()
        {
            string errmsg = "", input = TwoPages(), docx = Path.Combine(dir, "out.docx"), doc = Path.Combine(dir, "out.doc");
            // Each PDF line becomes its own paragraph; empty paragraphs are filtered out before
            // comparing.
            Assert.Equal(0, pdfUtils.Convert(input, docx, "", ref errmsg, 0, -1));
            using (var word = WordprocessingDocument.Open(docx, false))
            {
                var texts = word.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText).Where(t => t != "");
                Assert.Equal(new[] { "First line", "Second line", "Page two" }, texts);
            }
            // The .doc output is written as RTF, each line ended by \par.
            Assert.Equal(0, pdfUtils.Convert(input, doc, "", ref errmsg, 0, -1));
            string rtf = File.ReadAllText(doc);
            Assert.StartsWith("{\\rtf1", rtf);
            Assert.Contains("Second line\\par", rtf);
            // A .pdf output is not converted and returns 2, a code distinct from success and
            // failure.
            Assert.Equal(2, pdfUtils.Convert(input, Path.Combine(dir, "out.pdf"), "", ref errmsg, 0, -1));
        }

        [Fact]
        public void Concat_MergesInOrder()
        {
            string errmsg = "", a = Fixtures.Pdf(Path.Combine(dir, "a.pdf"), new[] { "Alpha" }), b = Fixtures.Pdf(Path.Combine(dir, "b.pdf"), new[] { "Beta" }, new[] { "Gamma" });
            string output = Path.Combine(dir, "all.pdf");
            // Names are '|'-separated; the quotes around the first are stripped and the trailing
            // empty entry skipped, giving the pages Alpha, Beta, Gamma in order.
            Assert.Equal(0, pdfUtils.Concat("\"" + a + "\"|" + b + "|", output, ref errmsg));
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, Fixtures.PdfPages(output));
            // A list holding no names fails with exactly this message.
            Assert.Equal(1, pdfUtils.Concat("|", output, ref errmsg));
            Assert.Equal("Incorrect input files", errmsg);
        }
    }
}
