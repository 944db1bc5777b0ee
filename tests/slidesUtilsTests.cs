/*
 * Drives slidesUtils against a prebuilt three-slide deck stored under data/ next to the test
 * binaries. The Convert helper wraps PptConvert with the deck fixed and errmsg discarded, so tests
 * vary only output, start slide, count, font folder and language. Pages are read back through
 * Fixtures.PdfPages and PdfPig, and status is 1 for a whole deck and 2 for a partial range in the
 * checks here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using UglyToad.PdfPig;
using Xunit;

namespace TelleTec.Tests
{
    public class slidesUtilsTests
    {
        readonly string dir = Fixtures.Dir();

        // Made by LibreOffice Impress 7.4 (a flat ODP converted to pptx): slide 1 a title and a text box
        // placed above it, slide 2 with notes, slide 3 plain; a text box on the master; 28 x 15.75 cm.
        static readonly string Deck = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "slides.pptx");

        /// <summary>
        /// Language defaults to en-US; the fonts path is passed through unchanged.
        /// </summary>
        int Convert(string output, int first, int count, ref int status, string fontsPath = "", string language = "en-US")
        {
            string errmsg = "";
            return slidesUtils.PptConvert(Deck, output, fontsPath, ref errmsg, ref status, first, count, language);
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            string errmsg = null;
            // An unusable licence file returns 1 with a message.
            Assert.Equal(1, slidesUtils.Init("any.lic", ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ExtractText_FourLinesASlide()
        {
            string errmsg = "", output = Path.Combine(dir, "out.txt");
            Assert.Equal(0, slidesUtils.ExtractText(Deck, output, ref errmsg));
            // Slide, layout, master and notes text; the placeholders of layout and master are left out.
            Assert.Equal(new[] {
                "Box above Title one", "", "Master footer", "",
                "Slide two", "", "Master footer", "Notes of two",
                "Slide three", "", "Master footer", "" }, File.ReadAllLines(output));
            // A missing deck returns 1.
            Assert.Equal(1, slidesUtils.ExtractText(Path.Combine(dir, "missing.pptx"), output, ref errmsg));
        }

        [Fact]
        public void PptConvert_APageASlide()
        {
            string output = Path.Combine(dir, "out.pdf");
            int status = 0;
            // Start 0 and count -1 convert every slide, one PDF page each.
            Assert.Equal(0, Convert(output, 0, -1, ref status));
            Assert.Equal(1, status);
            Assert.Equal(new[] { "Box above Title one", "Slide two", "Slide three" }, Fixtures.PdfPages(output));
            using (PdfDocument pdf = PdfDocument.Open(output))
                Assert.Equal(793.75, pdf.GetPage(1).Width, 2);
        }

        [Fact]
        public void PptConvert_SlideRange()
        {
            string output = Path.Combine(dir, "out.pdf");
            int status = 0;
            // Start 1 and count 1 give only the second slide; status 2 marks the partial output.
            Assert.Equal(0, Convert(output, 1, 1, ref status));
            Assert.Equal(2, status);
            Assert.Equal(new[] { "Slide two" }, Fixtures.PdfPages(output));
            // A start past the last slide starts from slide 0.
            Assert.Equal(0, Convert(output, 5, 1, ref status));
            Assert.Equal(new[] { "Box above Title one" }, Fixtures.PdfPages(output));
            // With count -1 the out-of-range start still gives the whole deck and status 1.
            Assert.Equal(0, Convert(output, 5, -1, ref status));
            Assert.Equal(1, status);
            Assert.Equal(3, Fixtures.PdfPages(output).Length);
        }

        [Fact]
        public void PptConvert_FontsAndCulture()
        {
            // The font folder is passed with a trailing separator; its substitution.conf maps one
            // font and has a line without '=', which must not make the conversion fail.
            string fonts = dir + Path.DirectorySeparatorChar, output = Path.Combine(dir, "out.pdf");
            File.WriteAllText(fonts + "substitution.conf", "Calibri=DejaVu Sans\nno rule here\n");
            int status = 0;
            CultureInfo caller = Thread.CurrentThread.CurrentCulture;
            try
            {
                // A culture differing from both en-US and fr-FR, so a missed restore would show.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // An empty or unknown language falls back to fr-FR; the caller's culture comes back.
                Assert.Equal(0, Convert(output, 0, -1, ref status, fonts, ""));
                Assert.Equal(0, Convert(output, 0, -1, ref status, fonts, "no-such-culture"));
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
                Assert.Equal(3, Fixtures.PdfPages(output).Length);
            }
            finally
            {
                // Puts the caller's culture back even if an assertion failed.
                Thread.CurrentThread.CurrentCulture = caller;
            }
        }

        [Fact]
        public void Preload_RendersAnEmptyDeck()
        {
            string errmsg = "";
            // Preload succeeds without any input file.
            Assert.Equal(0, slidesUtils.Preload(ref errmsg));
        }
    }
}
