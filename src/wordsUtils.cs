/*
 * Exposes Aspose.Words operations through static methods that use a 0/1 return code with errmsg.
 * The shared data is a custom XML part in the document whose text contains "<MDXMLPart>".
 * CreateModel writes that part into a DOCX, GetModelInfos reads the MDMODEL entries back as a
 * string, and SetDocValues fills METADATA values, replaces the ARRAYS content and can lock tagged
 * content controls. Convert may call SetDocValues on the input file first, so the PDF reflects the
 * new values. It then sets up fonts and culture, loads the file as HTML or as a regular document,
 * accepts tracked changes and saves the requested page range as a PDF. ExtractText writes plain
 * text, and Preload runs one full layout and PDF save in memory.
 */
using System;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Collections.Generic;

using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;
using System.Text;
using Aspose.Words.Lists;
using Aspose.Words.Saving;
using Aspose.Words.Fonts;
using System.Linq;
using Aspose.Words.Rendering;

namespace TelleTec
{
    public class wordsUtils
    {
        public static int ExtractText(string inputFile, string outputFile, ref string errmsg)
        {
            try
            {
                // FileShare.ReadWrite allows the file to be read even while another process holds
                // it open for writing.
                using (FileStream fstr = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Aspose.Words.Loading.LoadOptions _loadOptions = new Aspose.Words.Loading.LoadOptions();
                    // The HandleDocumentWarnings and ImageHandler instances receive the library's
                    // load warnings and external resource requests while this document loads.
                    _loadOptions.WarningCallback = new HandleDocumentWarnings();
                    _loadOptions.ResourceLoadingCallback = new ImageHandler();
                    Document _doc = new Document(fstr, _loadOptions);
                    // SaveFormat.Text writes the document body as plain text to outputFile,
                    // creating or replacing it.
                    _doc.Save(outputFile, SaveFormat.Text);
                    _doc.Cleanup();

                    return 0;
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                GC.Collect();
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Produces a comma-separated list of name=value pairs from the children of
        /// /MDXMLPart/MDMODEL. If the document has no matching part, modelInfosStr stays empty and
        /// the method still returns 0.
        /// </summary>
        public static int GetModelInfos(string Filename, ref string modelInfosStr, ref string errmsg)
        {
            try
            {
                modelInfosStr = "";

                Document _doc = new Document(Filename);
                foreach (Aspose.Words.Markup.CustomXmlPart myPart in _doc.CustomXmlParts)
                {
                    // Only the first custom XML part whose UTF-8 text contains "<MDXMLPart>" is
                    // read. The break statements below stop the search once it is found.
                    if (Encoding.UTF8.GetString(myPart.Data).Contains("<MDXMLPart>"))
                    {
                        XmlDocument _ctrlxml = new XmlDocument();
                        _ctrlxml.LoadXml(Encoding.UTF8.GetString(myPart.Data));

                        XmlNodeList _nodes = _ctrlxml.DocumentElement?.SelectNodes("/MDXMLPart/MDMODEL/*");
                        // A null result comes from a missing root element, and it ends the search
                        // without building any pairs.
                        if (_nodes == null)
                            break;

                        foreach (XmlNode myNode in _nodes)
                        {
                            if (modelInfosStr != "")
                                modelInfosStr += ",";

                            // A value containing a space wraps the whole pair in double quotes.
                            // For example, Name="Foo Bar" and Ver="2" give "\"Name=Foo
                            // Bar\",Ver=2".
                            if (myNode.InnerText.Contains(" "))
                                modelInfosStr += "\"" + myNode.LocalName + "=" + myNode.InnerText + "\"";
                            else
                                modelInfosStr += myNode.LocalName + "=" + myNode.InnerText;
                        }
                        break;
                    }
                }

                _doc.Cleanup();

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

        /// <summary>
        /// Writes values into the MDXMLPart of Filename and saves the document back to the same
        /// path. When clearAll is 1, keys that are not supplied are blanked and MD/MV/MA content
        /// controls are locked.
        /// </summary>
        public static int SetDocValues(string Filename, string metadataStr, string arraysXmlData, int clearAll, ref string errmsg)
        {
            try
            {
                Dictionary<string, string> metaDictValues = new Dictionary<string, string>();
                // metadataStr holds one "key=value" per line, separated by '\n', and trailing
                // newlines are trimmed first. A value is cut at its next '=', because only tab[1]
                // is kept.
                string[] lines = (metadataStr.TrimEnd('\n')).Split('\n');
                foreach (string line in lines)
                {
                    string[] tab = line.Split('=');
                    // A line without '=', including an empty metadataStr, makes tab[1] throw, and
                    // a repeated key makes Add throw. Either way the catch returns 1 before the
                    // document is opened.
                    metaDictValues.Add(tab[0], tab[1]);
                }

                Document _doc = new Document(Filename);
                foreach (Aspose.Words.Markup.CustomXmlPart myPart in _doc.CustomXmlParts)
                {
                    if (Encoding.UTF8.GetString(myPart.Data).Contains("<MDXMLPart>"))
                    {
                        XmlDocument _ctrlxml = new XmlDocument();
                        _ctrlxml.LoadXml(Encoding.UTF8.GetString(myPart.Data));

                        XmlNode root = _ctrlxml.DocumentElement;
                        XmlNodeList _nodes = root?.SelectNodes("/MDXMLPart/*/*");
                        if (_nodes != null)
                        {
                            foreach (XmlNode myNode in _nodes)
                            {
                                string val;
                                if (myNode.ParentNode != null && myNode.ParentNode.LocalName == "METADATA")
                                {
                                    XmlNodeList _nodes2 = myNode.SelectNodes("*");
                                    if (_nodes2 != null)
                                    {
                                        foreach (XmlNode myNode2 in _nodes2)
                                        {
                                            // A supplied key overwrites the text. Otherwise
                                            // clearAll == 1 blanks it, and any node that ends up
                                            // empty is set to a single space.
                                            if (metaDictValues.TryGetValue(myNode2.LocalName, out val))
                                            {
                                                myNode2.InnerText = val;
                                            }
                                            else if (clearAll == 1)
                                            {
                                                myNode2.InnerText = " ";
                                            }
                                            if (myNode2.InnerText.Length == 0)
                                                myNode2.InnerText = " ";
                                        }
                                    }
                                }
                                else if (myNode.ParentNode != null && myNode.ParentNode.LocalName != "ARRAYS")
                                {
                                    if (metaDictValues.TryGetValue(myNode.LocalName, out val))
                                    {
                                        myNode.InnerText = val;
                                    }
                                    else if (clearAll == 1 && myNode.ParentNode.LocalName != "TEMPLATE" && myNode.ParentNode.LocalName != "MDMODEL")
                                        myNode.InnerText = " ";

                                    if (myNode.InnerText.Length == 0)
                                        myNode.InnerText = " ";
                                }
                            }
                        }

                        // An empty arraysXmlData leaves every ARRAYS element as it was. A
                        // non-empty value replaces its whole inner XML, so it must be a
                        // well-formed fragment or InnerXml throws.
                        if (arraysXmlData != "")
                        {
                            XmlNodeList _nodes2 = root?.SelectNodes("/MDXMLPart/*");
                            if (_nodes2 != null)
                            {
                                foreach (XmlNode myNode in _nodes2)
                                {
                                    if (myNode.LocalName == "ARRAYS")
                                        myNode.InnerXml = arraysXmlData;
                                }
                            }
                        }

                        XmlTextWriter writer = new XmlTextWriter(new StringWriter());
                        _ctrlxml.Save(writer);
                        // The part's bytes are replaced with the UTF-8 encoding of the edited XML,
                        // which is how the changes reach the saved document.
                        myPart.Data = System.Text.Encoding.UTF8.GetBytes(_ctrlxml.OuterXml);

                        break;
                    }
                }

                if (clearAll == 1)
                {
                    NodeCollection _nodes = _doc.GetChildNodes(NodeType.StructuredDocumentTag, true);
                    foreach (Node myNode in _nodes)
                    {
                        Aspose.Words.Markup.StructuredDocumentTag myStructuredDocumentTag = (Aspose.Words.Markup.StructuredDocumentTag)myNode;
                        // Matching uses prefixes and is case-sensitive. For example, "MDtitle" and
                        // "MA1" are locked, while "md1" is not. Locking both the contents and the
                        // control prevents editing the text or deleting the control.
                        if (myStructuredDocumentTag.Tag.StartsWith("MD") || myStructuredDocumentTag.Tag.StartsWith("MV") || myStructuredDocumentTag.Tag.StartsWith("MA"))
                        {
                            myStructuredDocumentTag.LockContents = true;
                            myStructuredDocumentTag.LockContentControl = true;
                        }
                    }
                }

                // This overwrites the source file in place, with the format chosen from its
                // extension.
                _doc.Save(Filename);
                _doc.Cleanup();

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

        /// <summary>
        /// Registers the Words license for the process, using the same 0/1 convention as the other
        /// Init methods.
        /// </summary>
        public static int Init(string licenseFilename, string fontsPath, ref string errmsg)
        {
            errmsg = "";
            try
            {
                Aspose.Words.License license = new Aspose.Words.License();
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
        /// <summary>
        /// Renders inputFile to a PDF, restricted to firstPageIndex (zero-based) and pageCount (-1
        /// means to the end). It sets pdfStatus to 2 when the PDF holds only part of the document.
        /// </summary>
        public static int Convert(string inputFile, string outputFile, string metadata, string arraysXmlData, string fontsPath, ref string errmsg, ref int pdfStatus, int firstPageIndex, int pageCount, string languageCode)
        {
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // An empty or invalid language code falls back to "fr-FR". The previous culture is
                // restored in finally.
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

                pdfStatus = 1; // standard, 2 --> empty or filtered pdf

                // This rewrites inputFile on disk before the stream below opens it, so the PDF is
                // built from the updated values. Its clearAll of 1 also locks MD/MV/MA controls in
                // the source file.
                if (metadata != "")
                {
                    SetDocValues(inputFile, metadata, arraysXmlData, 1, ref errmsg);
                }

                FontSettings fontsettings = new FontSettings();

                if (fontsPath != "")
                {
                    // The fonts folder is appended after the existing sources, and the true
                    // argument makes its subfolders part of the search.
                    ArrayList fontSources = new ArrayList(fontsettings.GetFontsSources());
                    FolderFontSource fontSource = new FolderFontSource(fontsPath, true);
                    fontSources.Add(fontSource);
                    FontSourceBase[] updatedFontSources = (FontSourceBase[])fontSources.ToArray(typeof(FontSourceBase));
                    fontsettings.SetFontsSources(updatedFontSources);
                }
                Aspose.Words.Loading.HtmlLoadOptions htmlloadOption = new Aspose.Words.Loading.HtmlLoadOptions();
                htmlloadOption.FontSettings = fontsettings;
                // The HTML load timeout for external resources is 100 milliseconds, and fonts come
                // from the same settings.
                htmlloadOption.WebRequestTimeout = 100;

                Aspose.Words.Loading.LoadOptions loadOption = new Aspose.Words.Loading.LoadOptions();
                loadOption.FontSettings = fontsettings;

                using (FileStream fstr = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fontsPath != "")
                    {
                        // fontsPath is concatenated without a separator, so it must end with one.
                        // Each line "a=b" adds b as a table substitute for font a, and lines
                        // without '=' are ignored.
                        string routingFile = fontsPath + "substitution.conf";
                        if (File.Exists(routingFile))
                        {
                            StreamReader tr = new StreamReader(routingFile);
                            string rule;
                            char sep = '=';
                            while ((rule = tr.ReadLine()) != null)
                            {
                                var tab = rule.Split(sep);
                                if (tab.Length >= 2)
                                {
                                    fontsettings.SubstitutionSettings.TableSubstitution.AddSubstitutes(tab[0], tab[1]);
                                }
                            }
                            tr.Close();
                            tr.Dispose();
                        }
                    }

                    Document _doc;
                    // Extensions starting with ".htm", such as .htm and .html, in any case, load
                    // with the HTML options. All other files use the generic options.
                    if (Path.GetExtension(inputFile).ToLower().StartsWith(".htm"))
                        _doc = new Document(fstr, htmlloadOption);
                    else
                        _doc = new Document(fstr, loadOption);

                    if(_doc.HasRevisions)
                        _doc.AcceptAllRevisions();

                    PdfSaveOptions pdfSaveOptions = new PdfSaveOptions();
                    Aspose.Words.Saving.PageRange pageRange;

                    // Page indexes are zero-based and inclusive. Example with PageCount 10: start
                    // 2 with count 3 gives pages 2 to 4. Count -1 or start 8 with count 5 runs to
                    // int.MaxValue, meaning to the end. Start 12 begins at 0.
                    if (pageCount == -1 || firstPageIndex + pageCount > _doc.PageCount)
                    {
                        pageRange = new Aspose.Words.Saving.PageRange((firstPageIndex + 1 > _doc.PageCount ? 0 : firstPageIndex), int.MaxValue);
                    }
                    else
                        pageRange = new Aspose.Words.Saving.PageRange((firstPageIndex + 1 > _doc.PageCount ? 0 : firstPageIndex), firstPageIndex + pageCount - 1);

                    pdfSaveOptions.PageSet = new Aspose.Words.Saving.PageSet(pageRange);

                    // The status stays 1 when the start lies beyond the document, because the
                    // range then restarts at 0 and covers everything. For example, start 12 on a
                    // 10-page document exports all pages.
                    if (firstPageIndex < _doc.PageCount && (firstPageIndex > 0 || (pageCount > -1 && pageCount < _doc.PageCount)))
                        pdfStatus = 2; // It's not a full word

                    // Images are stored as JPEG at quality 75, and text streams use Flate
                    // compression.
                    pdfSaveOptions.ImageCompression = PdfImageCompression.Jpeg;
                    pdfSaveOptions.JpegQuality = 75;
                    pdfSaveOptions.TextCompression = PdfTextCompression.Flate;

                    _doc.Save(outputFile, pdfSaveOptions);
                    _doc.Cleanup();
                    return 0;
                }

            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                return 1;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
                GC.Collect();
            }
        }

        /// <summary>
        /// Builds a sample document with a table of contents, PAGE, NUMPAGES and DATE fields, a
        /// section break, a page break and headings at three levels. It then runs field update,
        /// page layout and PDF export into memory, and discards the result without writing any
        /// file.
        /// </summary>
        public static int Preload(ref string errmsg)
        {
            try
            {
                Document _doc = new Document();
                DocumentBuilder builder = new DocumentBuilder(_doc);
                builder.Writeln("Hello World!");
                builder.InsertTableOfContents("\\o \"1-3\" \\h \\z \\u");
                builder.Writeln();
                builder.Write("Page: ");
                builder.InsertField("PAGE");
                builder.Write(" of ");
                builder.InsertField("NUMPAGES");
                builder.Writeln();
                builder.Write("Date: ");
                builder.InsertField("DATE");
                builder.InsertBreak(Aspose.Words.BreakType.SectionBreakNewPage);
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading1;
                builder.Writeln("Heading 1");
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading2;
                builder.Writeln("Heading 1.1");
                builder.Writeln("Heading 1.2");
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading1;
                builder.Writeln("Heading 2");
                builder.Writeln("Heading 3");
                builder.InsertBreak(Aspose.Words.BreakType.PageBreak);
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading2;
                builder.Writeln("Heading 3.1");
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading3;
                builder.Writeln("Heading 3.1.1");
                builder.Writeln("Heading 3.1.2");
                builder.Writeln("Heading 3.1.3");
                builder.ParagraphFormat.StyleIdentifier = StyleIdentifier.Heading2;
                builder.Writeln("Heading 3.2");
                builder.Writeln("Heading 3.3");


                // Fields are updated before layout, so the table of contents and page numbers are
                // filled before the save renders them.
                _doc.UpdateFields();
                _doc.UpdatePageLayout();

                MemoryStream oOut = new MemoryStream();
                Aspose.Words.Saving.PdfSaveOptions pdfSaveOptions = new Aspose.Words.Saving.PdfSaveOptions();

                Aspose.Words.Saving.PageRange pageRange = new Aspose.Words.Saving.PageRange(0, int.MaxValue);
                pdfSaveOptions.PageSet = new Aspose.Words.Saving.PageSet(pageRange);
                _doc.Save(oOut, pdfSaveOptions);
                _doc.Cleanup();
                oOut.Dispose();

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

        /// <summary>
        /// Writes xmlData as the document's MDXMLPart and saves inputFile as a strict-compliance
        /// DOCX. It creates a new document when the file does not exist.
        /// </summary>
        public static int CreateModel(string inputFile, string xmlData, ref string errmsg)
        {
            CultureInfo uiCulture = CultureInfo.CurrentUICulture;
            try
            {
                Document _doc;

                if (File.Exists(inputFile))
                {
                    using (FileStream fstr = new FileStream(inputFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        _doc = new Document(fstr);
                        fstr.Close();
                        fstr.Dispose();
                    }
                }
                else
                {
                    _doc = new Document();

                    // A new document's default font takes the locale of the current UI culture,
                    // which is captured before the try.
                    _doc.Styles.DefaultFont.LocaleId = uiCulture.LCID;
                }
                for (int i = 0; i < _doc.CustomXmlParts.Count; i++)
                {
                    // ASCII decoding is enough to find the marker, since it is plain ASCII. Only
                    // the first matching part is removed, because the loop stops after one
                    // removal.
                    if (Encoding.ASCII.GetString(_doc.CustomXmlParts[i].Data).Contains("<MDXMLPart>"))
                    {
                        _doc.CustomXmlParts.RemoveAt(i);
                        break;
                    }
                }
                // The new part gets a fresh GUID in braces format, such as "{xxxxxxxx-xxxx-...}",
                // as its id, so its id never matches one already in the document.
                _doc.CustomXmlParts.Add(Guid.NewGuid().ToString("B"), xmlData);

                _doc.CompatibilityOptions.OptimizeFor(Aspose.Words.Settings.MsWordVersion.Word2013);

                var saveOptions = new Aspose.Words.Saving.OoxmlSaveOptions() { Compliance = OoxmlCompliance.Iso29500_2008_Strict, SaveFormat = SaveFormat.Docx };

                // The file is saved to the same path, overwriting an existing input. The
                // OptimizeFor call above adjusts compatibility options toward Word 2013 before
                // this save.
                _doc.Save(inputFile, saveOptions);
                _doc.Cleanup();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.Message + " | " + ex.StackTrace;
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
