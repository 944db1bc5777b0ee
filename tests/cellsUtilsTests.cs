/*
 * Tests the spreadsheet utilities against workbooks built on the spot with the Open XML SDK. One
 * helper writes sheets of cells, with numbers stored inline and other text through the shared
 * string table. A template builder adds defined names, a header, two text boxes and optionally a
 * model custom XML part. PDF output is checked through the shared PdfPig fixture. The tests cover
 * licence refusal, text extraction, PDF conversion with page ranges and culture, CSV audit trails,
 * and filling a template from key=value text and XML arrays. Calls are expected to return 0 on
 * success and 1 on failure.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace TelleTec.Tests
{
    public class cellsUtilsTests
    {
        /// <summary>
        /// Expected to be reported by GetModelInfos as one Name=Value item per child of MDMODEL,
        /// with the item quoted when its value holds a space.
        /// </summary>
        const string Model = "<MDXMLPart><MDMODEL><Name>Budget</Name><Title>Mon titre</Title></MDMODEL></MDXMLPart>";
        readonly string dir = Fixtures.Dir();

        /// <summary>
        /// Each sheet is an array of rows of cell texts; column letters come from 'A' plus the
        /// index, so a row can hold at most 26 cells.
        /// </summary>
        string Xlsx(string name, params string[][][] sheets)
        {
            string path = Path.Combine(dir, name);
            using (var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart book = doc.AddWorkbookPart();
                book.Workbook = new Workbook(new Sheets());
                var strings = book.AddNewPart<SharedStringTablePart>();
                strings.SharedStringTable = new SharedStringTable();
                for (int s = 0; s < sheets.Length; s++)
                {
                    var part = book.AddNewPart<WorksheetPart>();
                    part.Worksheet = new Worksheet(new SheetData(sheets[s].Select((texts, r) => new Row(texts.Select((text, c) =>
                    {
                        var cell = new Cell { CellReference = (char)('A' + c) + (r + 1).ToString(), CellValue = new CellValue(text) };
                        // Text that parses as an invariant-culture number stays an inline numeric
                        // value, so "12.5" is read back unchanged. Any other text becomes a shared
                        // string.
                        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        {
                            cell.DataType = CellValues.SharedString;
                            // The index is the table's count before appending, so the first text
                            // gets "0", the next "1", and so on.
                            cell.CellValue = new CellValue(strings.SharedStringTable.ChildElements.Count.ToString());
                            strings.SharedStringTable.Append(new SharedStringItem(new Text(text)));
                        }
                        return cell;
                    })) { RowIndex = (uint)r + 1 })));
                    // Sheets are named S1, S2, and so on; the relationship id links each sheet
                    // entry to its worksheet part.
                    book.Workbook.Sheets.Append(new Sheet { Name = "S" + (s + 1), SheetId = (uint)s + 1, Id = book.GetIdOfPart(part) });
                }
            }
            return path;
        }

        static Cell At(SpreadsheetDocument doc, string reference)
        {
            // Single() assumes a one-sheet workbook; a missing cell gives null, which some
            // assertions rely on.
            return doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference == reference);
        }

        // Named cells B1:B6, a header holding a key, two-line text boxes MAVersion and MACycle, an MDXMLPart.
        string Template(string name, bool model)
        {
            // Row 1 holds "Titre", "old", "free", and rows 2 to 6 hold "-" plus one letter of
            // "xyzwn", so column B has a distinct old value in each of rows 1 to 6.
            string path = Xlsx(name, new[] { new[] { "Titre", "old", "free" } }.Concat("xyzwn".Select(c => new[] { "-", c.ToString() })).ToArray());
            using (var doc = SpreadsheetDocument.Open(path, true))
            {
                // Name i is bound to S1!$B$(i+1): MDTitle to B1, MDTitle.2 to B2, MDAuthor to B3,
                // MDTemplateName to B4, MDOther to B5 and MDAmount to B6.
                string[] names = { "MDTitle", "MDTitle.2", "MDAuthor", "MDTemplateName", "MDOther", "MDAmount" };
                doc.WorkbookPart.Workbook.Append(new DefinedNames(names.Select((n, i) => new DefinedName("S1!$B$" + (i + 1)) { Name = n })));
                WorksheetPart sheet = doc.WorkbookPart.WorksheetParts.Single();
                var drawing = sheet.AddNewPart<DrawingsPart>();
                // Builds an anchor corner at column index 4 and the given row, with zero offsets.
                System.Func<string, int, string> marker = (tag, row) => "<xdr:" + tag + "><xdr:col>4</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>" + row + "</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:" + tag + ">";
                // Box i spans rows 4i to 4i+2, so MAVersion covers rows 0 to 2 and MACycle rows 4
                // to 6. Each holds a 10 pt "Historique" paragraph followed by an "old" paragraph.
                drawing.WorksheetDrawing = new Xdr.WorksheetDrawing("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                    + string.Concat(new[] { "MAVersion", "MACycle" }.Select((n, i) => "<xdr:twoCellAnchor>" + marker("from", 4 * i) + marker("to", 4 * i + 2) + "<xdr:sp><xdr:nvSpPr><xdr:cNvPr id=\"" + (i + 2) + "\" name=\"" + n
                    + "\"/><xdr:cNvSpPr txBox=\"1\"/></xdr:nvSpPr><xdr:spPr/><xdr:txBody><a:bodyPr/><a:p><a:r><a:rPr sz=\"1000\"/><a:t>Historique</a:t></a:r></a:p><a:p><a:r><a:t>old</a:t></a:r></a:p></xdr:txBody></xdr:sp><xdr:clientData/></xdr:twoCellAnchor>"))
                    + "</xdr:wsDr>");
                // The header's left section holds the bare field name MDAuthor, to be replaced
                // later. The header is appended before the drawing reference because the worksheet
                // schema orders headerFooter ahead of drawing.
                sheet.Worksheet.Append(new HeaderFooter(new OddHeader("&LMDAuthor")), new Drawing { Id = sheet.GetIdOfPart(drawing) });
            }
            string errmsg = "";
            if (model)
                cellsUtils.CreateModel(path, "<MDXMLPart><TEMPLATE><MDTemplateName>Modèle A</MDTemplateName><MDAmount>0</MDAmount></TEMPLATE><INFORMATIONS><MDAuthor>?</MDAuthor></INFORMATIONS>"
                    + "<MDMODEL><MDTitle>?</MDTitle></MDMODEL><EXCELHEADERFOOTER><HF2>Titre MDTitle</HF2><HF6>MDTemplateName</HF6></EXCELHEADERFOOTER><ARRAYS/></MDXMLPart>", ref errmsg);
            return path;
        }

        static string[] Parts(string path)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
                return doc.WorkbookPart.CustomXmlParts.Select(p => new StreamReader(p.GetStream()).ReadToEnd()).ToArray();
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            string errmsg = null;
            // Like the barcode reader, any licence is expected to be refused with code 1 and a
            // message.
            Assert.Equal(1, cellsUtils.Init("any.lic", dir, ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ExtractText_WritesEverySheet()
        {
            string errmsg = "", output = Path.Combine(dir, "out.txt");
            string input = Xlsx("two.xlsx", new[] { new[] { "Name", "Amount" }, new[] { "Pommes", "12.5" } }, new[] { new[] { "Second", "sheet" } });
            Assert.Equal(0, cellsUtils.ExtractText(input, output, ref errmsg));
            // Each row's cells are expected to be joined with tabs and ended with CRLF, with all
            // sheets written one after another and shared strings resolved to their text.
            Assert.Equal("Name\tAmount\r\nPommes\t12.5\r\nSecond\tsheet\r\n", File.ReadAllText(output));
            Assert.Equal(1, cellsUtils.ExtractText(Path.Combine(dir, "missing.xlsx"), output, ref errmsg));
        }

        [Fact]
        public void Convert_SelectsPagesAndSetsStatus()
        {
            // The fonts folder path ends with a separator. Its substitution file mixes a valid
            // mapping with a line that has no "=", which must not make conversion fail.
            string errmsg = "", output = Path.Combine(dir, "out.pdf"), fonts = dir + "/";
            string input = Xlsx("long.xlsx", Enumerable.Range(1, 120).Select(i => new[] { "Row" + i, i.ToString() }).ToArray());
            File.WriteAllText(fonts + "substitution.conf", "Arial=DejaVu Sans\nno sign\n");
            CultureInfo caller = Thread.CurrentThread.CurrentCulture;
            int status = 0;
            // With start 0, end -1 and no culture, all 120 rows give three PDF pages, and status
            // is expected to be 1.
            Assert.Equal(0, cellsUtils.Convert(input, output, "", "", fonts, ref errmsg, ref status, 0, -1, ""));
            string[] pages = Fixtures.PdfPages(output);
            Assert.Equal(new[] { 3, 1 }, new[] { pages.Length, status });
            Assert.StartsWith("Row1 1 Row2 2", pages[0]);
            Assert.EndsWith("Row120 120", pages[2]);
            // A range of 0 to 1 gives a single page and status 2. The unknown culture name must
            // not fail the call.
            Assert.Equal(0, cellsUtils.Convert(input, output, "", "", "", ref errmsg, ref status, 0, 1, "no-such-culture"));
            Assert.Equal(new[] { 1, 2 }, new[] { Fixtures.PdfPages(output).Length, status });
            // Starting at page 1 begins at Row55, so the first page holds 54 rows; status stays 2
            // for a partial range.
            Assert.Equal(0, cellsUtils.Convert(input, output, "", "", "", ref errmsg, ref status, 1, -1, "en-US"));
            Assert.StartsWith("Row55 55", Fixtures.PdfPages(output)[0]);
            Assert.Equal(2, status);
            // The caller's culture must be restored both after a successful conversion with a
            // culture and after a failed one.
            Assert.Equal(caller, Thread.CurrentThread.CurrentCulture);
            Assert.Equal(1, cellsUtils.Convert(input + ".no", output, "", "", "", ref errmsg, ref status, 0, -1, ""));
            Assert.Equal(caller, Thread.CurrentThread.CurrentCulture);
        }

        [Fact]
        public void CreateAudittrail_StylesFourteenColumns()
        {
            // The header has 16 fields: Réf and Col1 to Col15.
            string errmsg = "", header = "Réf;" + string.Join(";", Enumerable.Range(1, 15).Select(i => "Col" + i)) + "\r\n";
            // The data row has 16 fields too. The quoted field keeps its semicolon inside one
            // cell, and a field that only contains a quote is kept verbatim.
            string row = "Élément;\"12;5\";42;31/01/2024;27\" v" + string.Concat(Enumerable.Range(5, 11).Select(i => ";v" + i)) + "\r\n";
            string csv = Path.Combine(dir, "a.csv"), item = csv + "-item", output = Path.Combine(dir, "a.xlsx");
            // A UTF-8 byte order mark is written; the first cell must still read as "Réf", without
            // it.
            File.WriteAllText(csv, header + row + row, new UTF8Encoding(true));
            // The same content under a name ending in "-item" is expected to lose its first
            // column, so Col1 moves to A1.
            File.Copy(csv, item);
            Assert.Equal(0, cellsUtils.CreateAudittrail(csv, output, ref errmsg));
            using (var doc = SpreadsheetDocument.Open(output, false))
            {
                Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
                // A cell's StyleIndex points into CellFormats, whose FillId and FontId point into
                // Fills and Fonts; these lambdas follow that chain.
                System.Func<string, CellFormat> xf = r => (CellFormat)styles.CellFormats.ElementAt((int)At(doc, r).StyleIndex.Value);
                System.Func<string, string> fill = r => styles.Fills.ElementAt((int)xf(r).FillId.Value).Descendants<ForegroundColor>().Single().Rgb;
                var font = (Font)styles.Fonts.ElementAt((int)xf("A1").FontId.Value);
                // The header row gets a dark fill with a white bold font, and row 3, the second
                // data row, gets the lighter band.
                Assert.Equal(new[] { "FF4F81BD", "FFFFFFFF", "FFB8CCE4" }, new[] { fill("N1"), font.Color.Rgb.Value, fill("N3") });
                Assert.NotNull(font.Bold);
                Assert.Equal(new[] { "Réf", "Élément", "12;5", "31/01/2024", "27\" v", "42" }, new[] { "A1", "A2", "B2", "D2", "E2", "C2" }.Select(r => At(doc, r).InnerText));
                // A numeric field is stored as a number with no data type, while the date-like
                // text stays text.
                Assert.Null(At(doc, "C2").DataType);
                // Only 14 columns are kept, so column O, the 15th, has no cell even though the CSV
                // has 16 fields.
                Assert.Null(At(doc, "O1"));
                // The first column is at least as wide as its longest text, the 7-character
                // "Élément".
                Assert.True(At(doc, "A1").Ancestors<Worksheet>().Single().Descendants<Column>().First().Width >= "Élément".Length);
            }
            Assert.Equal(0, cellsUtils.CreateAudittrail(item, output, ref errmsg));
            using (var doc = SpreadsheetDocument.Open(output, false))
                Assert.Equal(new[] { "Col1", "Col2", "Col14" }, new[] { "A1", "B1", "N1" }.Select(r => At(doc, r).InnerText));
            File.WriteAllText(csv, header);
            // A CSV with only a header and no data rows is expected to fail with 1.
            Assert.Equal(1, cellsUtils.CreateAudittrail(csv, output, ref errmsg));
        }

        [Fact]
        public void Preload_Succeeds()
        {
            string errmsg = "";
            Assert.Equal(0, cellsUtils.Preload(ref errmsg));
        }

        [Fact]
        public void CreateModel_AddsOrReplacesThePart()
        {
            string errmsg = "", created = Path.Combine(dir, "new.xlsx"), existing = Xlsx("kept.xlsx", new[] { new[] { "Kept" } });
            // On a path that does not exist, CreateModel is expected to create a workbook holding
            // exactly one custom part, equal to the given XML.
            Assert.Equal(0, cellsUtils.CreateModel(created, Model, ref errmsg));
            Assert.Equal(new[] { Model }, Parts(created));
            Assert.Equal(0, cellsUtils.CreateModel(existing, "<MDXMLPart><Old/></MDXMLPart>", ref errmsg));
            // A second call replaces the earlier MDXMLPart rather than adding another, and the
            // sheet contents are kept.
            Assert.Equal(0, cellsUtils.CreateModel(existing, Model, ref errmsg));
            Assert.Equal(new[] { Model }, Parts(existing));
            Assert.Equal(0, cellsUtils.ExtractText(existing, existing + ".txt", ref errmsg));
            Assert.Equal("Kept\r\n", File.ReadAllText(existing + ".txt"));
        }

        [Fact]
        public void GetModelInfos_ListsTheModelFields()
        {
            string errmsg = "", info = null, input = Path.Combine(dir, "model.xlsx");
            cellsUtils.CreateModel(input, Model, ref errmsg);
            Assert.Equal(0, cellsUtils.GetModelInfos(input, ref info, ref errmsg));
            Assert.Equal("Name=Budget,\"Title=Mon titre\"", info);
            Assert.Equal(0, cellsUtils.GetModelInfos(Xlsx("plain.xlsx", new[] { new[] { "x" } }), ref info, ref errmsg));
            // A workbook without a model part gives empty info and still returns 0.
            Assert.Equal("", info);
        }

        [Fact]
        public void SetDocValues_FillsTheTemplate()
        {
            string errmsg = "", path = Template("tpl.xlsx", true);
            string arrays = "<MAVersion><MANumero>1.0</MANumero><MAAuteur>Dupont</MAAuteur><MAHistoDate>2024-01-31</MAHistoDate><MATitre>Création</MATitre></MAVersion>"
                + "<MACycle><MAStatut>Validé</MAStatut><MAValidateur>Durand</MAValidateur></MACycle>";
            // Values come as newline-separated key=value lines. The arrays XML holds one element
            // for each text box name, and each child is one column of a history line.
            Assert.Equal(0, cellsUtils.SetDocValues(path, "MDTitle=Rapport\nMDAuthor=Dupont\nMDAmount=12\n", arrays, 1, ref errmsg));
            // The custom part is expected to be updated with both the field values and the array
            // items.
            foreach (string field in new[] { "MDAmount>12<", "MDAuthor>Dupont<", "MDTitle>Rapport<", "MANumero>1.0<" })
                Assert.Contains(field, Parts(path).Single());
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                // MDTitle fills both B1 and B2, because MDTitle.2 binds the same field to a second
                // cell. B4 takes the model's default template name, B5's name has no value
                // anywhere so it is emptied, and B6 gets 12.
                Assert.Equal(new[] { "Rapport", "Rapport", "Dupont", "Modèle A", "", "12" }, Enumerable.Range(1, 6).Select(r => At(doc, "B" + r).InnerText));
                // An amount that parses as a number is written as a numeric cell, not as text.
                Assert.Null(At(doc, "B6").DataType);
                Worksheet sheet = doc.WorkbookPart.WorksheetParts.Single().Worksheet;
                // The left section has MDAuthor replaced by its value. HF2 fills the centre and
                // HF6 the right, each with its field names replaced.
                Assert.Equal("&LDupont&CTitre Rapport&RModèle A", sheet.Descendants<HeaderFooter>().Single().InnerText);
                CellFormats xfs = doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats;
                // A format without a Protection element counts as locked, matching the spreadsheet
                // default.
                System.Func<string, bool> locked = r => ((CellFormat)xfs.ElementAt((int)At(doc, r).StyleIndex.Value)).Protection?.Locked?.Value ?? true;
                // Named cells stay locked while every other cell is unlocked, so only unnamed
                // cells remain editable once the sheet is protected.
                Assert.Equal(new[] { true, true, false, false }, new[] { "B1", "B5", "A1", "C1" }.Select(locked));
                // Sort and DeleteRows are false, which leaves sorting and row deletion allowed on
                // the protected sheet.
                Assert.True(sheet.Descendants<SheetProtection>().Single() is SheetProtection p && p.Sheet && !p.Sort && !p.DeleteRows);
                var boxes = sheet.WorksheetPart.DrawingsPart.WorksheetDrawing.Descendants<Xdr.Shape>().ToList();
                string[] version = boxes[0].TextBody.Elements<A.Paragraph>().Select(x => x.InnerText).ToArray();
                Assert.Equal("Historique", version[0]);
                Assert.Equal(A.TextUnderlineValues.Single, boxes[0].Descendants<A.RunProperties>().First().Underline.Value);
                // Each item's values are padded with spaces to a column width and separated by
                // tabs. For example, 1.0 becomes 11 characters before its tab.
                Assert.Contains(version, x => x.StartsWith("1.0        \tDupont     \t2024-01-31             \tCréation "));
                Assert.Contains(boxes[1].TextBody.Elements<A.Paragraph>(), x => x.InnerText.StartsWith("Validé     \tDurand"));
                // The box's bottom anchor must move below row 2 so the added lines fit.
                Assert.True(int.Parse(((Xdr.TwoCellAnchor)boxes[0].Parent).ToMarker.RowId.Text) > 2);
            }
        }

        [Fact]
        public void SetDocValues_ErrorPaths()
        {
            string errmsg = "", path = Template("tpl.xlsx", true), plain = Template("plain.xlsx", false);
            byte[] before = File.ReadAllBytes(path);
            // A line without "=" is expected to fail with code 1 and leave the file byte for byte
            // unchanged.
            Assert.Equal(1, cellsUtils.SetDocValues(path, "MDTitle\n", "", 1, ref errmsg));
            Assert.Equal(before, File.ReadAllBytes(path));
            // Without a model part, named cells are still filled; B2, bound through MDTitle.2,
            // receives the title.
            Assert.Equal(0, cellsUtils.SetDocValues(plain, "MDTitle=Rapport\n", "", 1, ref errmsg));
            using (var doc = SpreadsheetDocument.Open(plain, false))
                Assert.Equal("Rapport", At(doc, "B2").InnerText);
        }

        [Fact]
        public void SetDocValues_DateIntoCustomGeneralCell()
        {
            string errmsg = "", path = Template("general.xlsx", false);
            using (var doc = SpreadsheetDocument.Open(path, true))
            {
                // LibreOffice writes General as custom format 164 whose code is General.
                doc.WorkbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "General" }),
                    new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()), new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 164 }));
                // B3 is MDAuthor's cell; style 1 points to custom format 164.
                At(doc, "B3").StyleIndex = 1;
            }
            CultureInfo caller = Thread.CurrentThread.CurrentCulture;
            // en-US makes the month-first date parse; the finally block restores the caller's
            // culture even if the assertion fails.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try { Assert.Equal(0, cellsUtils.SetDocValues(path, "MDAuthor=1/31/2024\nMDAmount=1234,5\n", "", 1, ref errmsg)); }
            finally { Thread.CurrentThread.CurrentCulture = caller; }
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                // The date is stored as a serial day number, while "1234,5" is not a number in
                // en-US and is kept as written.
                Assert.Equal(new[] { "45322", "1234,5" }, new[] { "B3", "B6" }.Select(r => At(doc, r).InnerText));
                // The cell's style is expected to switch to built-in format 14, a date format, so
                // the serial displays as a date.
                Assert.Equal(14u, ((CellFormat)doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats.ElementAt((int)At(doc, "B3").StyleIndex.Value)).NumberFormatId.Value);
            }
        }

        [Fact]
        public void Convert_ShowsTheFilledValues()
        {
            string errmsg = "", output = Path.Combine(dir, "out.pdf");
            int status = 0;
            // Convert is given the values directly, so the template must be filled before
            // rendering.
            Assert.Equal(0, cellsUtils.Convert(Template("tpl.xlsx", true), output, "MDTitle=Rapport\n", "", "", ref errmsg, ref status, 0, -1, ""));
            // The page text is expected to start with the filled header and then the filled cells.
            Assert.StartsWith("Titre Rapport free - Rapport", Fixtures.PdfPages(output).Single());
        }
    }
}
