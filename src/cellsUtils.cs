/*
 * Drives Aspose.Cells to export workbooks as tab-delimited text or PDF, to turn a semicolon CSV
 * into a styled xlsx, and to store and apply metadata kept in a custom XML part marked by
 * <MDXMLPart>. CreateModel writes that part. SetDocValues reads it to fill named ranges, headers,
 * footers and text boxes, then saves the workbook back to its own path. GetModelInfos lists the
 * part's MDMODEL entries. When metadata is given, Convert first calls SetDocValues on the input
 * file, then reloads that file and renders it. Every public method returns 0 on success and 1
 * after a caught exception, with the message and stack trace in errmsg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Threading;
using Aspose.Cells;
using Aspose.Cells.Drawing;


namespace TelleTec
{
    public class cellsUtils
    {

        /// <summary>
        /// Sets the license and the font folder, both library-wide static settings that every later
        /// call in the process runs under.
        /// </summary>
        public static int Init(string licenseFilename, string fontsPath, ref string errmsg)
        {
            errmsg = "";

            try
            {
                Aspose.Cells.License license = new Aspose.Cells.License();
                license.SetLicense(licenseFilename);
                FontConfigs.SetFontFolder(fontsPath, false);

                GC.Collect();

                return 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                GC.Collect();
                return 1;
            }
        }

        /// <summary>
        /// Loads the workbook and saves it as tab-delimited text. FileShare.ReadWrite lets the file
        /// be opened while another handle has it open for writing.
        /// </summary>
        public static int ExtractText(string inputFile, string outputFile, ref string errmsg)
        {
            try
            {
                FileStream fstream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                try
                {
                    Workbook doc = new Workbook(fstream);

                    doc.Save(outputFile, SaveFormat.TabDelimited);

                    doc.Dispose();

                    return 0;
                }
                finally
                {
                    fstream.Close();
                    fstream.Dispose();
                    GC.Collect();
                }
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                GC.Collect();
                return 1;
            }
        }

        /// <summary>
        /// Renders inputFile to a PDF, optionally after writing metadata into it. The thread
        /// culture is switched to languageCode for the duration of the call and restored
        /// afterwards.
        /// </summary>
        public static int Convert(string inputFile, string outputFile, string metadata, string arraysXmlData, string fontsPath, ref string errmsg, ref int pdfStatus, int firstPageIndex, int pageCount, string languageCode)
        {
            int nbPages = 0;
            int limitPages = 10000;
            errmsg = "";

            // store in a variable the current culture for is can be restored later (usefull in multi-threading context)
            CultureInfo culturecourante = Thread.CurrentThread.CurrentCulture;

            try
            {
                // Set to 1 at the start and left unchanged by a failure, so the return code, not
                // pdfStatus, signals errors.
                pdfStatus = 1;

                // An empty code falls back to fr-FR. An unknown code also falls back, in the catch
                // below, because the CultureInfo constructor throws on names it does not
                // recognise.
                if (languageCode == "")
                {
                    languageCode = "fr-FR";
                }

                // change the language used by the thread when converting doc date field
                try
                {
                    // The culture is per thread, so the saved value is put back both in the
                    // finally and in the outer catch. The catch covers failures before the inner
                    // try, such as the input file failing to open.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(languageCode);
                }
                catch
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                }


                // Put metadatas in the Excel file to convert
                if (metadata != "")
                {
                    // SetDocValues with clearAll 1 saves over the input file itself, so the stream
                    // opened below reads the filled-in workbook.
                    SetDocValues(inputFile, metadata, arraysXmlData, 1, ref errmsg);
                }

                FileStream fstream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                try
                {
                    LoadOptions opts = new Aspose.Cells.LoadOptions();
                    opts.MemorySetting = Aspose.Cells.MemorySetting.MemoryPreference;

                    Workbook doc = new Workbook(fstream, opts);

                    if (fontsPath != "")
                    {
                        // The file name is appended with no separator, so fontsPath must already
                        // end with one. Each "name=substitute" line maps a font to one substitute.
                        // Lines without '=' are skipped, and text after a second '=' is ignored.
                        string subpath = fontsPath + "substitution.conf";

                        if (File.Exists(subpath))
                        {
                            StreamReader file = new StreamReader(subpath);
                            string line;
                            char[] equalsign = { '=' };

                            while ((line = file.ReadLine()) != null)
                            {
                                string[] keyval = line.Split(equalsign);
                                //if the split is ok...
                                if (keyval.Length >= 2)
                                {
                                    Aspose.Cells.FontConfigs.SetFontSubstitutes(keyval[0], new string[] { keyval[1] });
                                }
                            }

                            file.Close();
                            file.Dispose();
                        }
                    }

                    // -1 means no limit and is capped at 10000, like any larger count.
                    if (pageCount == -1 || pageCount > limitPages)
                    {
                        pageCount = limitPages;
                    }

                    foreach (Worksheet worksheet in doc.Worksheets)
                    {
                        //Instantiate ImageOrPrintOptions, specify the desired image type and page range.
                        Aspose.Cells.Rendering.ImageOrPrintOptions options = new Aspose.Cells.Rendering.ImageOrPrintOptions();
                        options.PageIndex = 0;
                        // Each sheet is measured with one page more than requested, and the page
                        // areas of all sheets are summed into nbPages.
                        options.PageCount = pageCount + 1;

                        //Render the print pages (or the desired pages) by calling GetPrintingPageBreaks() method of Worksheet.
                        //It returns an array of automatic page breaks.
                        CellArea[] pageBreaks = worksheet.GetPrintingPageBreaks(options);
                        nbPages += pageBreaks.Length;
                    }

                    // Status 2 means the PDF is only part of the document: it either starts after
                    // page 0 or covers fewer pages than exist. For example, pageCount 3 with two
                    // sheets of 2 pages each gives nbPages 4, so the status becomes 2.
                    if (firstPageIndex > 0 || (pageCount > -1 && pageCount < nbPages))
                    {
                        // Means that PDF has more pages than the requested one
                        pdfStatus = 2;
                    }

                    PdfSaveOptions saveOptions = new Aspose.Cells.PdfSaveOptions();
                    if (firstPageIndex > 0)
                    {
                        saveOptions.PageIndex = firstPageIndex;
                    }
                    if (pageCount != -1)
                    {
                        saveOptions.PageCount = pageCount;
                    }
                    saveOptions.PdfCompression = Aspose.Cells.Rendering.PdfCompressionCore.Flate;
                    saveOptions.OptimizationType = Aspose.Cells.Rendering.PdfOptimizationType.MinimumSize;

                    // Formulas are recalculated on save only when metadata was written into the
                    // file.
                    saveOptions.CalculateFormula = (metadata != "");

                    doc.Save(outputFile, saveOptions);

                    doc.Dispose();

                    return 0;
                }
                finally
                {
                    // restore the current culture of the thread
                    Thread.CurrentThread.CurrentCulture = culturecourante;

                    fstream.Close();
                    fstream.Dispose();
                    GC.Collect();
                }
            }
            catch (System.Exception e)
            {
                Thread.CurrentThread.CurrentCulture = culturecourante;
                errmsg = e.Message + " | " + e.StackTrace;
                return 1;
            }
        }

        /// <summary>
        /// Loads a semicolon-separated UTF-8 CSV and cuts it to 14 columns, A to N. It styles a
        /// blue header row and light data rows, then saves to outputXlsxFile in the format implied
        /// by its extension.
        /// </summary>
        public static int CreateAudittrail(string inputCsvFile, string outputXlsxFile, ref string errmsg)
        {
            errmsg = "";
            try
            {
                // Numeric text becomes numeric cells, while date-like text stays text.
                TxtLoadOptions loadOptions = new TxtLoadOptions(LoadFormat.Csv)
                {
                    ConvertNumericData = true,
                    ConvertDateTimeData = false,
                    LoadStyleStrategy = TxtLoadStyleStrategy.ExactFormat,
                    SeparatorString = ";",
                    Encoding = Encoding.UTF8
                };

                // Create a workbook instance with the TXT file source containing the data
                Workbook workbook = new Workbook(inputCsvFile, loadOptions);

                Worksheet projectFilesFirstSheet = workbook.Worksheets[0];

                // For a name ending in csv-item, column A is removed first, which shifts the rest
                // left. Both branches then remove 20 columns starting at index 14 (column O),
                // keeping A to N.
                if (inputCsvFile.EndsWith("csv-item"))
                {
                    projectFilesFirstSheet.Cells.DeleteColumns(0, 1, false);
                    projectFilesFirstSheet.Cells.DeleteColumns(14, 20, false);
                }
                else
                {
                    projectFilesFirstSheet.Cells.DeleteColumns(14, 20, false);
                }

                projectFilesFirstSheet.Cells.StandardHeight = 16;

                Style style = workbook.CreateStyle();
                style.Font.Name = "Calibri";
                style.Font.Size = 11;
                workbook.DefaultStyle = style;

                // The header range A1:N1 matches the 14 columns kept above.
                Range rw = projectFilesFirstSheet.Cells.CreateRange("A1", "N1");

                Aspose.Cells.Style titleStyle = workbook.CreateStyle();

                titleStyle.ForegroundColor = System.Drawing.Color.FromArgb(79, 129, 189);
                titleStyle.Pattern = Aspose.Cells.BackgroundType.Solid;
                titleStyle.Font.Color = System.Drawing.Color.White;
                titleStyle.Font.IsBold = true;

                titleStyle.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, System.Drawing.Color.White);
                titleStyle.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, System.Drawing.Color.White);
                titleStyle.SetBorder(BorderType.RightBorder, CellBorderType.Thin, System.Drawing.Color.White);
                titleStyle.SetBorder(BorderType.TopBorder, CellBorderType.Thin, System.Drawing.Color.White);

                Aspose.Cells.StyleFlag flag = new Aspose.Cells.StyleFlag();
                flag.All = true;
                rw.ApplyStyle(titleStyle, flag);

                int nbrows = projectFilesFirstSheet.Cells.Rows.Count;
                
                // The data range starts at row index 1, the row below the header, and spans
                // nbrows-1 rows by 14 columns.
                Aspose.Cells.Range rg = projectFilesFirstSheet.Cells.CreateRange(1, 0, nbrows-1, 14);

                Aspose.Cells.Style lineStyle = workbook.CreateStyle();

                lineStyle.ForegroundColor = System.Drawing.Color.FromArgb(184, 204, 228);
                lineStyle.Pattern = Aspose.Cells.BackgroundType.Solid;

                lineStyle.SetBorder(BorderType.BottomBorder, CellBorderType.Thin, System.Drawing.Color.White);
                lineStyle.SetBorder(BorderType.LeftBorder, CellBorderType.Thin, System.Drawing.Color.White);
                lineStyle.SetBorder(BorderType.RightBorder, CellBorderType.Thin, System.Drawing.Color.White);
                lineStyle.SetBorder(BorderType.TopBorder, CellBorderType.Thin, System.Drawing.Color.White);

                Aspose.Cells.StyleFlag flag2 = new Aspose.Cells.StyleFlag();
                flag2.All = true;
                rg.ApplyStyle(lineStyle, flag2);

                projectFilesFirstSheet.AutoFitColumns();

                workbook.Save(outputXlsxFile);

                workbook.Dispose();

                return 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Builds a one-cell workbook and renders it to PDF in memory, discarding the result. It
        /// only exercises the rendering path and writes nothing to disk.
        /// </summary>
        public static int Preload(ref string errmsg)
        {
            try
            {
                Workbook workbook = new Workbook();
                workbook.Worksheets[0].Cells["A1"].PutValue("Hello");

                var stream = new MemoryStream();
                workbook.Save(stream, SaveFormat.Pdf);
                stream.Dispose();

                GC.Collect();

                return 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                GC.Collect();
                return 1;
            }
        }

        /// <summary>
        /// Stores xmlData as the workbook's metadata part, replacing the first part whose text
        /// contains &lt;MDXMLPart&gt;, then saves in OOXML format to inputFile. A missing file is
        /// created from a new empty workbook.
        /// </summary>
        public static int CreateModel(string inputFile, string xmlData, ref string errmsg)
        {
            try
            {
                Workbook workbook;
                    
                if (File.Exists(inputFile))
                {
                    using (FileStream fstream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        workbook = new Workbook(fstream);
                        fstream.Close();
                        fstream.Dispose();
                    }
                }
                else
                {
                    workbook = new Workbook();
                }

                int i;
                // Only the first matching part is removed. Breaking right after RemoveAt also
                // avoids skipping the part that shifts into index i.
                for (i = 0; i < workbook.CustomXmlParts.Count; i++)
                {
                    var partText = System.Text.Encoding.ASCII.GetString(workbook.CustomXmlParts[i].Data);
                    if (partText.Contains("<MDXMLPart>"))
                    {
                        workbook.CustomXmlParts.RemoveAt(i);
                        break;
                    }
                }

                byte[] schemaData = System.Text.Encoding.UTF8.GetBytes("");
                // The new part gets an empty schema and xmlData is not checked here. SetDocValues
                // and GetModelInfos later parse the part with XmlDocument, so malformed XML makes
                // them return 1.
                workbook.CustomXmlParts.Add(System.Text.Encoding.UTF8.GetBytes(xmlData), schemaData);

                var saveOptions = new OoxmlSaveOptions();

                workbook.Save(inputFile, saveOptions);

                return 0;
            }
            catch(System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Fills the workbook at Filename from metadataStr and from its MDXMLPart, then saves over
        /// the same file. The steps run in order: update the XML part, rewrite headers and footers,
        /// refill history text boxes, then fill, lock and protect named ranges. With clearAll 1, MD
        /// ranges with no value are emptied and each named range's first cell is locked.
        /// </summary>
        public static int SetDocValues(string Filename, string metadataStr, string arraysXmlData, int clearAll, ref string errmsg)
        {
            string MDXMLPart = "";
            int retcode;
            try
            {
                Dictionary<string, string> metadataDict = new Dictionary<string, string>();
                
                // Trailing newlines are trimmed, and then every line must hold '='. A line without
                // one, an empty metadataStr or a repeated key throws, and the method returns 1.
                // Text after a second '=' is dropped, and with \r\n line endings the '\r' stays in
                // the value.
                string[] lines = metadataStr.TrimEnd('\n').Split('\n');

                for (int i = 0; i < lines.Length; i++)
                {
                    string[] keyval = lines[i].Split('=');
                    metadataDict.Add(keyval[0], keyval[1]);
                }

                Workbook workbook = new Workbook(Filename);
                var sheets = workbook.Worksheets;

                string[] headerFooter;
                // Slots 0-2 hold header sections and slots 3-5 footer sections, numbered as
                // GetHeader and GetFooter number them. An empty slot means the sheet's own text is
                // kept.
                headerFooter = new string[6];
                for (int i=0;i<6;i++)
                {
                    headerFooter[i] = "";
                }


                // Holds TEMPLATE entries with their text as stored before the metadata overwrite
                // below. A repeated element name throws.
                var t1Dict = new Dictionary<string, string>();
                
                foreach (var part in workbook.CustomXmlParts)
                {
                    string string_XML = System.Text.Encoding.UTF8.GetString(part.Data);
                    if (string_XML.Contains("<MDXMLPart>"))
                    {
                        var doc = new XmlDocument();

                        doc.LoadXml(string_XML);

                        XmlNode root = doc.DocumentElement;

                        XmlNodeList nl = root?.SelectNodes("/MDXMLPart/TEMPLATE/*");


                        if (nl != null)
                        {
                            string tmplValue = "";

                            foreach (XmlNode nd in nl)
                            {
                                t1Dict.Add(nd.LocalName, nd.InnerText);

                                if (metadataDict.TryGetValue(nd.LocalName, out tmplValue))
                                {
                                    nd.InnerText = tmplValue;
                                }
                                XmlTextWriter newwriter = new XmlTextWriter(new StringWriter());
                                doc.Save(newwriter);

                                // After each changed section, the part's bytes are rebuilt from
                                // the whole document, so later sections build on earlier edits.
                                part.Data = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
                            }
                        }

                        XmlNodeList nl3 = root?.SelectNodes("/MDXMLPart/INFORMATIONS/*");

                        if (nl3 != null)
                        {
                            string tmplValue = "";

                            foreach (XmlNode nd in nl3)
                            {
                                if (metadataDict.TryGetValue(nd.LocalName, out tmplValue))
                                {
                                    nd.InnerText = tmplValue;
                                }
                            }

                            XmlTextWriter newwriter = new XmlTextWriter(new StringWriter());
                            doc.Save(newwriter);

                            part.Data = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
                        }

                        XmlNodeList nl2 = root?.SelectNodes("/MDXMLPart/MDMODEL/*");

                        if (nl2 != null)
                        {
                            string mdModelValue = "";

                            foreach (XmlNode nd in nl2)
                            {
                                if (metadataDict.TryGetValue(nd.LocalName, out mdModelValue))
                                {
                                    nd.InnerText = mdModelValue;
                                }
                            }

                            XmlTextWriter newwriter = new XmlTextWriter(new StringWriter());
                            doc.Save(newwriter);

                            part.Data = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
                        }
                        XmlNodeList nl4 = root?.SelectNodes("/MDXMLPart/EXCELHEADERFOOTER/*");

                        if (nl4 != null)
                        {
                            foreach (XmlNode nd in nl4)
                            {
                                // The third character of the element name is read as a 1-based
                                // slot number, so a name like "xx4" lands in slot 3, the first
                                // footer section. A non-digit, or a digit outside 1-6, throws.
                                int headerFooterId = int.Parse(nd.LocalName.Substring(2, 1)) - 1;
                                headerFooter[headerFooterId] = nd.InnerText;
                            }
                        }

                        if (arraysXmlData != "")
                        {
                            XmlNodeList nl6 = root?.SelectNodes("/MDXMLPart/*");

                            if (nl6 != null)
                            {
                                foreach (XmlNode nd in nl6)
                                {
                                    if (nd.LocalName == "ARRAYS")
                                    {
                                        // The whole ARRAYS content is replaced by arraysXmlData,
                                        // which must be a well-formed fragment or the assignment
                                        // throws.
                                        nd.InnerXml = arraysXmlData;
                                    }
                                }

                                XmlTextWriter newwriter = new XmlTextWriter(new StringWriter());
                                doc.Save(newwriter);

                                part.Data = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
                            }
                        }

                        // Only the first part carrying the marker is handled, and its final text
                        // feeds the text box step below.
                        MDXMLPart = System.Text.Encoding.UTF8.GetString(part.Data);
                        break;
                    }
                }

                foreach (Worksheet ws in sheets)
                {
                    PageSetup pageSetup = ws.PageSetup;

                    for (int i = 0; i < 6; i++)
                    {
                        string hfValue = headerFooter[i];

                        // XML-provided text takes precedence. Otherwise the sheet's current
                        // section is reused so that its placeholders still get replaced.
                        if (hfValue == "")
                        {
                            if (i < 3)
                            {
                                hfValue = pageSetup.GetHeader(i);
                            }
                            else
                            {
                                hfValue = pageSetup.GetFooter(i-3);
                            }
                        }

                        if (hfValue != null && hfValue != "")
                        {
                            // Metadata keys are replaced before template names, as plain
                            // substrings: with MDRef=42, "Ref MDRef" becomes "Ref 42". A key that
                            // is a substring of another key can alter it, depending on dictionary
                            // order.
                            foreach (KeyValuePair<string, string> kvpm in metadataDict)
                            {
                                hfValue = hfValue.Replace(kvpm.Key, kvpm.Value);
                            }

                            foreach (KeyValuePair<string, string> kvpt in t1Dict)
                            {
                                hfValue = hfValue.Replace(kvpt.Key, kvpt.Value);
                            }
                            
                            // Line breaks are reduced to a bare \n in the header or footer text.
                            if (hfValue.Contains("\r\n"))
                            {
                                hfValue = hfValue.Replace("\r", string.Empty);
                            }

                            if (i < 3)
                            {
                                pageSetup.SetHeader(i, hfValue);
                            }
                            else
                            {
                                pageSetup.SetFooter(i - 3, hfValue);
                            }
                        }
                    }
                }

                XmlDocument doc2 = new XmlDocument();
                // A workbook with no MDXMLPart leaves MDXMLPart empty: it is not loaded, so root2
                // stays null and no text box gets rows.
                if (MDXMLPart != "") { doc2.LoadXml(MDXMLPart); }
                XmlElement root2 = doc2.DocumentElement;

                string ArraysState = "";
                string ArraysCycle = "";

                // Each call yields HTML rows, or an empty string when the part or its nodes are
                // missing.
                ArraysState = GetTextBoxDatas(root2?.SelectNodes("/MDXMLPart/ARRAYS/MAVersion"));
                ArraysCycle = GetTextBoxDatas(root2?.SelectNodes("/MDXMLPart/ARRAYS/MACycle"));

                foreach (Worksheet ws in sheets)
                {
                    ShapeCollection shapes = ws.Shapes;

                    for (int i = 0; i < shapes.Count; i++)
                    {
                        Shape tb = shapes[i];

                        // Shapes are matched by a substring of their name. An empty row list
                        // leaves the box unchanged.
                        if (shapes[i].Name.Contains("MAVersion") && ArraysState != "")
                        {
                            SetHTMLBodyToTextBox(tb, ArraysState);
                        }

                        if (shapes[i].Name.Contains("MACycle") && ArraysCycle != "")
                        {
                            SetHTMLBodyToTextBox(tb, ArraysCycle);
                        }
                    }
                }

                foreach (Name rngName in sheets.Names)
                {
                    Range range = rngName.GetRange();
                    if (range != null)
                    {
                        Worksheet ws = range.Worksheet;
                        // Unlocks all 16384 columns, the full sheet width, so that only cells
                        // locked below stay protected. Protect at the end of this iteration marks
                        // the sheet protected, so later names on the same sheet skip this loop.
                        if (ws.IsProtected== false)
                        {
                            // Unlocked cell by default
                            for (int i = 0; i < 16384; i++)
                            {
                                var cellStyle = ws.Cells.Columns[i].GetStyle();
                                cellStyle.IsLocked = false;
                                StyleFlag styleFlag = new StyleFlag() { Locked = true };
                                ws.Cells.Columns[i].ApplyStyle(cellStyle, styleFlag);
                            }
                        }

                        if (rngName.Text.StartsWith("MD", false, null))
                        {
                            Cell firstCell = rngName.GetRange()[0,0];

                            string keyString = rngName.Text;

                            // The key is the name up to its first dot, so "MDClient.2" and
                            // "MDClient" both read the MDClient value, which lets several ranges
                            // share one key.
                            int dottedPos = keyString.IndexOf(".", StringComparison.Ordinal);
                            if (dottedPos > -1)
                            {
                                keyString = keyString.Substring(0, dottedPos);
                            }

                            string metadataValue;
                            string templateValue;

                            if (metadataDict.TryGetValue(keyString, out metadataValue))
                            {
                                // The string is converted to a number or date where it parses. The
                                // cell style is set only when the first cell has the General
                                // format.
                                rngName.GetRange().PutValue(metadataValue, true, firstCell.NumberCategoryType == NumberCategoryType.General);
                            }
                            else if (rngName.Text.StartsWith("MDTemplate", false, null) || rngName.Text.StartsWith("MDDoctypeId", false, null))
                            {
                                if (t1Dict.TryGetValue(keyString, out templateValue))
                                {
                                    rngName.GetRange().PutValue(templateValue, true, firstCell.NumberCategoryType == NumberCategoryType.General);
                                }
                            }
                            else if (clearAll == 1)
                            {
                                rngName.GetRange().Value = "";
                            }
                        }

                        // Only the first cell of each named range is locked, whether or not the
                        // name starts with MD.
                        if (clearAll == 1)
                        {
                            // Lock cells that have a tag
                            var cellStyle = ws.Cells[rngName.GetRange().FirstRow, rngName.GetRange().FirstColumn].GetStyle();
                            cellStyle.IsLocked = true;
                            ws.Cells[rngName.GetRange().FirstRow, rngName.GetRange().FirstColumn].SetStyle(cellStyle);
                        }


                        // Yet protect the sheet to authorize editions:
                        ws.Protection.AllowDeletingRow = true;
                        ws.Protection.AllowDeletingColumn = true;
                        ws.Protection.AllowEditingContent = true;
                        ws.Protection.AllowEditingObject = true;
                        ws.Protection.AllowEditingScenario = true;
                        ws.Protection.AllowFiltering = true;
                        ws.Protection.AllowFormattingCell = true;
                        ws.Protection.AllowFormattingColumn = true;
                        ws.Protection.AllowFormattingRow = true;
                        ws.Protection.AllowInsertingColumn = true;
                        ws.Protection.AllowInsertingHyperlink = true;
                        ws.Protection.AllowInsertingRow = true;
                        ws.Protection.AllowSelectingLockedCell = true;
                        ws.Protection.AllowSelectingUnlockedCell = true;
                        ws.Protection.AllowSorting = true;
                        // Protection is applied per named range, so a sheet without names stays
                        // unprotected. Locked cells are guarded while the edits allowed above
                        // remain possible.
                        ws.Protect(ProtectionType.Contents);

                    }
                }

                // Saved back over Filename, so the caller's file is modified in place.
                workbook.Save(Filename);

                retcode = 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                GC.Collect();
                retcode = 1;
            }

            return retcode;
        }

        /// <summary>
        /// Returns MDMODEL entries as a comma-separated name=value list, quoting any entry whose
        /// value has a space: A=1 and B="x y" give A=1,"B=x y". A workbook with no MDXMLPart leaves
        /// the string empty and still returns 0.
        /// </summary>
        public static int GetModelInfos(string Filename, ref string modelInfosStr, ref string errmsg)
        {
            try
            {
                modelInfosStr = "";
                Workbook workbook = new Workbook(Filename);

                foreach (var part in workbook.CustomXmlParts)
                {
                    string string_XML = System.Text.Encoding.UTF8.GetString(part.Data);
                    if (string_XML.Contains("<MDXMLPart>"))
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(string_XML);

                        XmlNodeList nl = doc.DocumentElement?.SelectNodes("/MDXMLPart/MDMODEL/*");
                        if (nl == null)
                        {
                            break;
                        }

                        foreach (XmlNode nd in nl)
                        {
                            if (modelInfosStr != "")
                            {
                                modelInfosStr = modelInfosStr + ",";
                            }
                            if (nd.InnerText.Contains(" "))
                            {
                                modelInfosStr = modelInfosStr + "\"" + nd.LocalName + "=" + nd.InnerText + "\"";
                            }
                            else
                            {
                                modelInfosStr = modelInfosStr + nd.LocalName + "=" + nd.InnerText;
                            }
                        }

                        break;
                    }
                }
                workbook.Dispose();

                return 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.Message + " | " + e.StackTrace;
                GC.Collect();
                return 1;
            }
        }

        /// <summary>
        /// Rewrites the box's HTML as its existing first line, a break, then Contenu, reusing the
        /// box's first opening tag for both. Afterwards it resizes and locks the box.
        /// </summary>
        private static void SetHTMLBodyToTextBox(Aspose.Cells.Drawing.Shape CurTB, string Contenu)
        {
            CurTB.IsTextWrapped = false;
            CurTB.Placement = PlacementType.MoveAndSize;

            // this is needed because HTMLText does not update textbody
            CurTB.TextBody.TextAlignment.AutoSize = true;

            // the XML markup expect that the textbox contains at least 1 line of text
            // this first line has a special font so we keep this markup for the begining of this method body
            string Balise;
            string FirstLine;
            int indxBalise = CurTB.HtmlText.IndexOf('>');
            int indxFirstLine = CurTB.Text.IndexOf("\n");

            // Without a tag in HtmlText or a newline in Text, the content is left unchanged and
            // only the size is recomputed.
            if (indxBalise > -1 && indxFirstLine > -1)
            {
                Balise = CurTB.HtmlText.Substring(0, indxBalise + 1);
                FirstLine = CurTB.Text.Substring(0, indxFirstLine) + "\n";

                // Either way, the first line ends up underlined and Contenu does not. An
                // underlined tag is reused for the first line and stripped for the body; otherwise
                // underline is added before the tag's closing quote and bracket for the first line
                // only.
                if (Balise.IndexOf("TEXT-DECORATION: underline;") > -1)
                {
                    CurTB.HtmlText = "<P>" + Balise + FirstLine + "</FONT><BR>" + Balise.Replace("TEXT-DECORATION: underline;", "") + Contenu + "</FONT></P>";
                }
                else
                {
                    CurTB.HtmlText = "<P>" + Balise.Replace("\">", "TEXT-DECORATION: underline;\">") + FirstLine + "</FONT><BR>" + Balise + Contenu + "</FONT></p>";
                }
            }

            // Resize de textbox height to adapt to the new text
            int[] size = CurTB.CalculateTextSize();
            // CalculateTextSize returns width then height, and one font size is added to the
            // height.
            CurTB.Height = size[1] + CurTB.Font.Size;

            CurTB.IsLocked = true;
            CurTB.TextBody.TextAlignment.AutoSize = true;
        }

        /// <summary>
        /// Builds one HTML line per history node, each ending in &lt;br/&gt;. Fields are
        /// tab-separated and padded to fixed widths. Nodes with no or a blank first child are
        /// skipped. A non-empty result gets two extra line breaks.
        /// </summary>
        private static string GetTextBoxDatas(XmlNodeList TableauXML)
        {
            string Contenu = "";

            if (TableauXML != null)
            {
                foreach (XmlNode node2 in TableauXML)
                {
                    if (node2.HasChildNodes && node2.ChildNodes[0].InnerText.Trim() != "")
                    {
                        // Fields are appended in the node's child order with fixed widths.
                        // MANumero, MAStatut, MAAuteur and MAValidateur get 11, MAHistoDate and
                        // MAValDate get 23, and MATitre and MACommentaire get 35. Other children
                        // are skipped.
                        for (int i = 0; i < node2.ChildNodes.Count; i++)
                        {
                            if (node2.ChildNodes[i].Name == "MANumero" || node2.ChildNodes[i].Name == "MAStatut")
                            {
                                Contenu += FormatValeurXML(node2.ChildNodes[i].InnerText, 11);
                            }

                            if (node2.ChildNodes[i].Name == "MAAuteur" || node2.ChildNodes[i].Name == "MAValidateur")
                            {
                                Contenu += FormatValeurXML(node2.ChildNodes[i].InnerText, 11);
                            }

                            if (node2.ChildNodes[i].Name == "MAHistoDate" || node2.ChildNodes[i].Name == "MAValDate")
                            {
                                Contenu += FormatValeurXML(node2.ChildNodes[i].InnerText, 23);
                            }

                            if (node2.ChildNodes[i].Name == "MATitre" || node2.ChildNodes[i].Name == "MACommentaire")
                            {
                                Contenu += FormatValeurXML(node2.ChildNodes[i].InnerText, 35);
                            }
                        }
                        // Removes the last field's tab, but its padding spaces stay.
                        Contenu = Contenu.TrimEnd('\t') + "<br/>";
                    }
                }
            }
            if (Contenu != "")
            {
                Contenu += "<br/><br/>";
            }
            return Contenu;
        }

        /// <summary>
        /// Trims, then pads to Taille or cuts with "...", always ending in a tab. With Taille 11,
        /// "abc" becomes "abc" plus 8 spaces, while an 11-character value is cut to 7 characters
        /// plus "...". A cut value is therefore one character narrower than a padded one.
        /// </summary>
        private static string FormatValeurXML(string Contenu, int Taille)
        {
            string Retour;

            Retour = Contenu.Trim();
            if (Retour.Length >= Taille)
            {
                return Retour.Substring(0, Taille - 4) + "...\t";
            }
            else
            {
                return Retour.PadRight(Taille) + "\t";
            }
        }

    }
}
