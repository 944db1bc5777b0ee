using System;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TelleTec.Tests
{
    /// <summary>Fixture helpers shared by the test classes.</summary>
    static class Fixtures
    {
        /// <summary>A new empty folder for one test's files.</summary>
        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "docutils-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A 612x792 pt PDF built by PdfPig, a page for each entry, its lines 14 pt apart.</summary>
        public static string Pdf(string path, params string[][] pages)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                foreach (string[] lines in pages)
                {
                    var page = builder.AddPage(612, 792);
                    for (int i = 0; i < lines.Length; i++)
                        page.AddText(lines[i], 12, new PdfPoint(72, 700 - 14 * i), font);
                }
                File.WriteAllBytes(path, builder.Build());
            }
            return path;
        }

        /// <summary>Each page's text of a PDF, read with PdfPig.</summary>
        public static string[] PdfPages(string path)
        {
            using (PdfDocument pdf = PdfDocument.Open(path))
                return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }
    }
}
