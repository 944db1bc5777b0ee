/*
 * Tests wordsUtils on .docx files assembled with the OpenXml SDK and on small HTML files. Docx, P
 * and R build a body block by block, and Parts reads back the custom XML parts in which
 * CreateModel and SetDocValues keep the MDXMLPart data. Convert wraps wordsUtils.Convert and
 * shares errmsg and pdfStatus through instance fields, so a test reads them after the call. Page
 * output is checked with Fixtures.PdfPages and PdfPig.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace TelleTec.Tests
{
    public class wordsUtilsTests
    {
        /// <summary>
        /// GetModelInfos turns the MDMODEL children of this part into Name=value pairs.
        /// </summary>
        const string Model = "<MDXMLPart><MDMODEL><Name>Contrat</Name><Title>Mon titre</Title></MDMODEL></MDXMLPart>";
        readonly string dir = Fixtures.Dir();
        /// <summary>
        /// errmsg and pdfStatus start fresh for each test, as xUnit builds a new instance per
        /// [Fact].
        /// </summary>
        string errmsg = "";
        int pdfStatus;

        /// <summary>A .docx built with OpenXml, its body holding the blocks.</summary>
        string Docx(string name, params OpenXmlElement[] blocks)
        {
            string path = Path.Combine(dir, name);
            using (var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                word.AddMainDocumentPart().Document = new W.Document(new W.Body(blocks));
            return path;
        }

        static W.Paragraph P(params OpenXmlElement[] runs) { return new W.Paragraph(runs); }

        /// <summary>
        /// Preserve keeps leading and trailing spaces, so "Kept " still separates its words from
        /// the inserted run in the PDF text.
        /// </summary>
        static W.Run R(string text) { return new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }); }

        /// <summary>
        /// Each custom XML part of the main document is returned as its full XML text.
        /// </summary>
        static string[] Parts(string path)
        {
            using (var word = WordprocessingDocument.Open(path, false))
                return word.MainDocumentPart.CustomXmlParts.Select(p => new StreamReader(p.GetStream()).ReadToEnd()).ToArray();
        }

        int Convert(string input, string output, string metadata, int first, int count, string language = "fr-FR", string fonts = "")
        {
            return wordsUtils.Convert(input, output, metadata, "", fonts, ref errmsg, ref pdfStatus, first, count, language);
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            Assert.Equal(1, wordsUtils.Init("any.lic", "", ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ExtractText_DocxAndHtml()
        {
            string output = Path.Combine(dir, "out.txt"), html = Path.Combine(dir, "in.html"), png = Path.Combine(dir, "a.png"), pdf = Path.Combine(dir, "out.pdf");
            Assert.Equal(0, wordsUtils.ExtractText(Docx("in.docx", P(R("First")), P(R("Second"))), output, ref errmsg));
            // Every paragraph ends with CRLF, including the last.
            Assert.Equal("First\r\nSecond\r\n", File.ReadAllText(output));
            using (var bitmap = new Bitmap(8, 8))
                bitmap.Save(png);
            // Covers an entity, a doubled space, a line break inside a div, and an image in its
            // own paragraph; head content must not appear in the text.
            File.WriteAllText(html, "<html><head><title>T</title><style>p{}</style></head><body><p>Caf&eacute;  au lait</p><div>One <br> Two </div><p><img src='" + png + "'></p></body></html>");
            Assert.Equal(0, wordsUtils.ExtractText(html, output, ref errmsg));
            // ImageHandler skips the picture, so its paragraph gives no line; Convert draws it.
            Assert.Equal("Café au lait\r\nOne\r\nTwo\r\n", File.ReadAllText(output));
            Assert.Equal(0, Convert(html, pdf, "", 0, -1));
            using (PdfDocument document = PdfDocument.Open(pdf))
                Assert.Single(document.GetPage(1).GetImages());
            // A missing input returns 1.
            Assert.Equal(1, wordsUtils.ExtractText(Path.Combine(dir, "missing.docx"), output, ref errmsg));
        }

        [Fact]
        public void CreateModel_NewAndReplaced()
        {
            string created = Path.Combine(dir, "new.docx"), existing = Docx("old.docx", P(R("Body kept")));
            Assert.Equal(0, wordsUtils.CreateModel(created, Model, ref errmsg));
            // A new file is created holding exactly the model part.
            Assert.Equal(new[] { Model }, Parts(created));
            Assert.Equal(0, wordsUtils.CreateModel(existing, "<MDXMLPart><Old/></MDXMLPart>", ref errmsg));
            // A second CreateModel replaces the earlier part instead of adding one, and the
            // existing body text survives.
            Assert.Equal(0, wordsUtils.CreateModel(existing, Model, ref errmsg));
            Assert.Equal(new[] { Model }, Parts(existing));
            using (var word = WordprocessingDocument.Open(existing, false))
                Assert.Equal("Body kept", word.MainDocumentPart.Document.Body.InnerText);
        }

        [Fact]
        public void GetModelInfos_ReadsMdModel()
        {
            string model = Path.Combine(dir, "model.docx"), infos = null;
            wordsUtils.CreateModel(model, Model, ref errmsg);
            Assert.Equal(0, wordsUtils.GetModelInfos(model, ref infos, ref errmsg));
            // Pairs are comma-joined, and a pair containing a space is quoted as a whole, as
            // "Title=Mon titre" shows.
            Assert.Equal("Name=Contrat,\"Title=Mon titre\"", infos);
            Assert.Equal(0, wordsUtils.GetModelInfos(Docx("plain.docx", P(R("x"))), ref infos, ref errmsg));
            // A document without a model still returns 0, with an empty string.
            Assert.Equal("", infos);
        }

        [Fact]
        public void SetDocValues_FillsPartAndLocksControls()
        {
            // Content control with a tag, a data binding to /x and its tag as text.
            W.SdtBlock Control(string tag) { return new W.SdtBlock(new W.SdtProperties(new W.Tag { Val = tag }, new W.DataBinding { XPath = "/x" }), new W.SdtContentBlock(P(R(tag)))); }
            string docx = Docx("in.docx", Control("MDTitle"), Control("Other"));
            wordsUtils.CreateModel(docx, "<MDXMLPart><TEMPLATE><MDName>T1</MDName></TEMPLATE><METADATA><G><MDTitle /><MDOther>x</MDOther></G></METADATA>"
                + "<INFORMATIONS><MDAuthor /><MDDate>d</MDDate></INFORMATIONS><MDMODEL><Name>Contrat</Name></MDMODEL><ARRAYS><Old /></ARRAYS></MDXMLPart>", ref errmsg);
            // Values come as key=value lines separated by \n; the third argument is XML for the
            // ARRAYS element.
            Assert.Equal(0, wordsUtils.SetDocValues(docx, "MDTitle=Rapport\nMDAuthor=Dupont\n", "<Row>1</Row>", 1, ref errmsg));
            // Given keys are filled; elements not given under METADATA and INFORMATIONS become one
            // space even when they held text; TEMPLATE and MDMODEL are untouched; ARRAYS content
            // is replaced.
            Assert.Equal("<MDXMLPart><TEMPLATE><MDName>T1</MDName></TEMPLATE><METADATA><G><MDTitle>Rapport</MDTitle><MDOther> </MDOther></G></METADATA>"
                + "<INFORMATIONS><MDAuthor>Dupont</MDAuthor><MDDate> </MDDate></INFORMATIONS><MDMODEL><Name>Contrat</Name></MDMODEL><ARRAYS><Row>1</Row></ARRAYS></MDXMLPart>", Parts(docx).Single());
            using (var word = WordprocessingDocument.Open(docx, false))
            {
                var controls = word.MainDocumentPart.Document.Body.Descendants<W.SdtProperties>();
                // The MDTitle control, whose key was given, gets a content lock; the Other control
                // gets no lock element.
                Assert.Equal(new W.LockingValues?[] { W.LockingValues.SdtContentLocked, null }, controls.Select(p => p.GetFirstChild<W.Lock>()?.Val?.Value));
                // Tags and binding paths stay as they were.
                Assert.Equal(new[] { "MDTitle/x", "Other/x" }, controls.Select(p => p.GetFirstChild<W.Tag>().Val.Value + p.GetFirstChild<W.DataBinding>().XPath.Value));
            }
            byte[] before = File.ReadAllBytes(docx);
            // A values line without '=' returns 1 and leaves the file byte-for-byte unchanged.
            Assert.Equal(1, wordsUtils.SetDocValues(docx, "MDTitle", "", 1, ref errmsg));
            Assert.Equal(before, File.ReadAllBytes(docx));
        }

        [Fact]
        public void Convert_TextAndPageRange()
        {
            // Five paragraphs: 1 and 5 use style H1, 2 and 3 style N with a page break run, and 4
            // a direct PageBreakBefore, so each "Page i" starts its own page.
            var pages = Enumerable.Range(1, 5).Select(i => P(new W.ParagraphProperties(i == 4 ? (OpenXmlElement)new W.PageBreakBefore() : new W.ParagraphStyleId { Val = i % 4 == 1 ? "H1" : "N" }),
                new W.Run(new W.Break { Type = i == 2 || i == 3 ? W.BreakValues.Page : W.BreakValues.TextWrapping }), R("Page " + i)));
            string docx = Docx("in.docx", pages.ToArray()), pdf = Path.Combine(dir, "out.pdf");
            using (var word = WordprocessingDocument.Open(docx, true))
                word.MainDocumentPart.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(new W.Style(new W.BasedOn { Val = "B" }) { StyleId = "H1" },
                    new W.Style(new W.StyleParagraphProperties(new W.PageBreakBefore())) { StyleId = "B" });
            // Start 2 and count 2 keep pages 3 and 4, so the start is counted from 0; pdfStatus 2
            // marks the partial output.
            Assert.Equal(0, Convert(docx, pdf, "", 2, 2));
            Assert.Equal(new[] { "Page 3", "Page 4" }, Fixtures.PdfPages(pdf));
            Assert.Equal(2, pdfStatus);
            Assert.Equal(0, Convert(docx, pdf, "", 0, -1));
            Assert.Equal(5, Fixtures.PdfPages(pdf).Length);
            Assert.Equal(1, pdfStatus);
        }

        [Fact]
        public void Convert_AcceptsRevisionsAndFillsMetadata()
        {
            string docx = Docx("in.docx", P(R("Kept "), new W.InsertedRun(R("added")) { Id = "1", Author = "A" },
                new W.DeletedRun(new W.Run(new W.DeletedText("removed"))) { Id = "2", Author = "A" })), pdf = Path.Combine(dir, "out.pdf");
            // Model with an empty MDAuthor for the control below to bind to.
            wordsUtils.CreateModel(docx, "<MDXMLPart><INFORMATIONS><MDAuthor /></INFORMATIONS></MDXMLPart>", ref errmsg);
            using (var word = WordprocessingDocument.Open(docx, true))
                word.MainDocumentPart.Document.Body.AppendChild(new W.SdtBlock(new W.SdtProperties(new W.Tag { Val = "MDAuthor" }, new W.DataBinding { XPath = "/MDXMLPart/INFORMATIONS/MDAuthor",
                    StoreItemId = word.MainDocumentPart.CustomXmlParts.Single().CustomXmlPropertiesPart.DataStoreItem.ItemId }), new W.SdtContentBlock(P(R("old")))));
            // The PDF shows the inserted run accepted, the deleted run gone and the bound control
            // showing the given metadata value, which is also saved into the part.
            Assert.Equal(0, Convert(docx, pdf, "MDAuthor=Dupont", 0, -1));
            Assert.Equal(new[] { "Kept added Dupont" }, Fixtures.PdfPages(pdf));
            Assert.Contains("<MDAuthor>Dupont</MDAuthor>", Parts(docx).Single());
        }

        [Fact]
        public void Convert_HtmlWithFontsAndCultureFallback()
        {
            string html = Path.Combine(dir, "in.htm"), pdf = Path.Combine(dir, "out.pdf");
            // An HTML fragment with no html or body element, entities and a non-breaking space.
            File.WriteAllText(html, "<p>Caf&eacute; <b>noir</b> &agrave;&nbsp;bient&ocirc;t</p><p>Bye</p>");
            File.WriteAllText(Path.Combine(dir, "substitution.conf"), "Arial=DejaVu Sans\n");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            foreach (string language in new[] { "", "zz-Unknown" })
            {
                // An empty and an unknown language both succeed; MDX=1 has no model to fill and
                // does not fail the conversion.
                Assert.Equal(0, Convert(html, pdf, "MDX=1", 0, -1, language, dir + Path.DirectorySeparatorChar));
                Assert.Equal(new[] { "Café noir à bientôt Bye" }, Fixtures.PdfPages(pdf));
                // The HTML source is left unchanged after converting with metadata.
                Assert.Contains("<p>Bye</p>", File.ReadAllText(html));
                // The caller's CultureInfo object is back after each conversion.
                Assert.Same(culture, Thread.CurrentThread.CurrentCulture);
            }
        }

        [Fact]
        public void Preload_Returns0()
        {
            Assert.Equal(0, wordsUtils.Preload(ref errmsg));
        }
    }
}
