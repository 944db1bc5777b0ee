/*
 * Exposes Aspose.Slides operations through static methods that return 0 on success and 1 on
 * failure, putting the exception message and stack trace into errmsg. Init registers the license
 * for the process. ExtractText dumps the text of every slide, and Preload runs one PDF export of
 * an empty presentation. PptConvert follows a fixed order: it switches the thread culture, loads
 * extra fonts and substitution rules from fontsPath, removes slides outside the requested range,
 * and saves a PDF. It reports through pdfStatus whether the PDF holds every slide and restores the
 * caller's culture at the end.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using Aspose.Slides;
using System.Linq;
using Aspose.Slides.Export;

namespace TelleTec
{
    public class slidesUtils
    {
        public static int Init(string licenseFilename, ref string errmsg)
        {
            errmsg = "";
            try
            {
                Aspose.Slides.License license = new Aspose.Slides.License();
                license.SetLicense(licenseFilename);
                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                GC.Collect();
                return 1;
            }
        }
        public static int ExtractText(string inputFile, string outputFile, ref string errmsg)
        {
            try
            {
                using (FileStream fstr = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Open PPTX file as stream and creates its instance.
                    Aspose.Slides.IPresentationText presentationText;
                    Aspose.Slides.PresentationFactory factory = new Aspose.Slides.PresentationFactory();
                    // Arranged mode returns each slide's text in the order it appears on the slide
                    // rather than in raw storage order.
                    presentationText = factory.GetPresentationText(fstr, Aspose.Slides.TextExtractionArrangingMode.Arranged);

                    using (TextWriter tw = new StreamWriter(outputFile))
                    {
                        // Extract texts from all slides and write them to the output file.
                        Aspose.Slides.ISlideText[] slidesText = presentationText.SlidesText;
                        // Each slide gets exactly four WriteLine calls, in this order: slide text,
                        // layout text, master text and notes text. An empty part still produces an
                        // empty line, so slide boundaries stay countable unless the texts
                        // themselves contain line breaks.
                        foreach (Aspose.Slides.ISlideText slideText in slidesText)
                        {
                            tw.WriteLine(slideText.Text);
                            tw.WriteLine(slideText.LayoutText);
                            tw.WriteLine(slideText.MasterText);
                            tw.WriteLine(slideText.NotesText);
                        }

                        tw.Close();
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                // On failure, collection runs here and again in finally.
                GC.Collect();
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// firstPageIndex is zero-based, and pageCount of -1 means all remaining slides. pdfStatus
        /// ends as 1 when every slide is kept and as 2 when only a subset is exported.
        /// </summary>
        public static int PptConvert(string inputFile, string outputFile, string fontsPath, ref string errmsg, ref int pdfStatus, int firstPageIndex, int pageCount, string languageCode)
        {
            // The current culture is captured before anything changes, so finally can put it back
            // even if loading or saving throws.
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                pdfStatus = 1; // standard, 2 --> empty or filtered pdf

                // An empty code defaults to "fr-FR", and a code that CultureInfo rejects also
                // falls back to "fr-FR" instead of failing the conversion.
                if (languageCode == "")
                    languageCode = "fr-FR";
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(languageCode);
                }
                catch
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                }

                using (FileStream fstr = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Presentation presentation = new Presentation(fstr))
                {
                    // Fonts and substitution rules are only considered when fontsPath is not
                    // empty.
                    if (fontsPath != "")
                    {
                        // Load external fonts from the desired folder.
                        FontsLoader.LoadExternalFonts(new string[] { fontsPath });

                        // fontsPath is joined by plain concatenation, so it must end with a
                        // directory separator: "fonts/" gives "fonts/substitution.conf", but
                        // "fonts" gives "fontssubstitution.conf".
                        string routingFile = fontsPath + "substitution.conf";
                        // Perform font substitution -- e.g. instead of MS Minchou define MS Mincho.
                        if (File.Exists(routingFile))
                        {
                            IFontSubstRuleCollection fontSubstRuleCollection = new FontSubstRuleCollection();
                            StreamReader tr = new StreamReader(routingFile);

                            string rule;
                            char sep = '=';
                            while ((rule = tr.ReadLine()) != null)
                            {
                                // Each line reads "source=replacement". Fields after the second
                                // '=' are ignored, and lines without '=' are skipped. Each rule
                                // applies only when the source font cannot be accessed.
                                var tab = rule.Split(sep);
                                if (tab.Length >= 2)
                                {
                                    FontData f = new FontData(tab[0]);
                                    IFontData fontData = new FontData(tab[1]);
                                    IFontSubstRule fontSubstRule = new FontSubstRule(f, fontData, FontSubstCondition.WhenInaccessible);
                                    fontSubstRuleCollection.Add(fontSubstRule);
                                }
                            }
                            tr.Close();
                            tr.Dispose();

                            // The rules are assigned before the Save calls below, so they affect
                            // the exported PDF. Assigning them replaces any list the presentation
                            // already had.
                            presentation.FontsManager.FontSubstRuleList = fontSubstRuleCollection;
                        }
                    }

                    PdfOptions pdfOptions = new PdfOptions();
                    pdfOptions.JpegQuality = 75;

                    // The range is adjusted only when a subset is requested. Otherwise every slide
                    // is saved unchanged.
                    if (firstPageIndex > 0 || pageCount != -1)
                    {
                        // Example with 10 slides: a start of 12 resets to 0. A start of 8 with
                        // count 5 shrinks the count to 2. A start of 3 with count 5 keeps slides 3
                        // to 7 and sets pdfStatus to 2.
                        if (firstPageIndex + 1 > presentation.Slides.Count)
                            firstPageIndex = 0;
                        if (pageCount == -1)
                            pageCount = presentation.Slides.Count;

                        if (firstPageIndex + pageCount > presentation.Slides.Count)
                            pageCount = presentation.Slides.Count - firstPageIndex;

                        if (firstPageIndex > 0 || (pageCount > -1 && pageCount < presentation.Slides.Count))
                            pdfStatus = 2; // It's not a full PowerPoint

                        // Slides are removed from the end toward the start, so RemoveAt never
                        // shifts the index of a slide that has not been checked yet.
                        for (int i = presentation.Slides.Count - 1; i >= 0; --i)
                        {
                            if (i < firstPageIndex || i >= firstPageIndex + pageCount)
                                presentation.Slides.RemoveAt(i);
                        }

                        presentation.Save(outputFile, Aspose.Slides.Export.SaveFormat.Pdf, pdfOptions);
                    }
                    else
                        presentation.Save(outputFile, Aspose.Slides.Export.SaveFormat.Pdf, pdfOptions);
                }

                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                return 1;
            }
            finally
            {
                // The thread culture is restored on every path, so later work on this thread does
                // not inherit languageCode.
                Thread.CurrentThread.CurrentCulture = currentCulture;
                GC.Collect();
            }
        }
        /// <summary>
        /// Saves a new, empty presentation to PDF in memory and discards the result. It writes no
        /// file and changes no shared state.
        /// </summary>
        public static int Preload(ref string errmsg)
        {
            try
            {
                Presentation presentation = new Presentation();
                MemoryStream oOut = new MemoryStream();
                presentation.Save(oOut, SaveFormat.Pdf);
                oOut.Dispose();
                presentation.Dispose();

                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                GC.Collect();
                return 1;
            }
        }
    }
}
