// Stand-in for Aspose.Cells (not served here): the members src/ calls. DocumentFormat.OpenXml reads and
// writes the .xlsx (cells, styles, names, headers and footers, protection, text boxes, custom XML parts);
// CSV is split here; PDF goes through the plain renderer (PageRenderer), a sheet's rows as lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;

namespace Aspose.Cells
{
    /// <summary>Every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            // Every licence name throws in this stub, whereas Aspose's SetLicense applies a
            // licence file it can find and read.
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.Cells.");
        }
    }

    /// <summary>Font folders and substitutes are kept; the plain renderer draws its one font whatever they say.</summary>
    public static class FontConfigs
    {
        internal static string FontFolder;
        internal static readonly Dictionary<string, string[]> Substitutes = new Dictionary<string, string[]>();

        /// <summary>
        /// In this stub, recursive is ignored and only the last folder given is kept. In Aspose,
        /// recursive set to true also makes it search the folder's subfolders for fonts.
        /// </summary>
        public static void SetFontFolder(string fontFolder, bool recursive)
        {
            FontFolder = fontFolder;
        }

        public static void SetFontSubstitutes(string originalFontName, string[] substituteFontNames)
        {
            Substitutes[originalFontName] = substituteFontNames;
        }
    }

    public enum SaveFormat { TabDelimited, Pdf }
    public enum LoadFormat { Csv }
    public enum MemorySetting { Normal, MemoryPreference }
    public enum TxtLoadStyleStrategy { None, ExactFormat }
    public enum BackgroundType { None, Solid }
    public enum BorderType { LeftBorder, RightBorder, TopBorder, BottomBorder }
    public enum CellBorderType { None, Thin }
    public enum NumberCategoryType { General, Number }
    public enum ProtectionType { Contents }

    public class LoadOptions
    {
        public MemorySetting MemorySetting { get; set; }
    }

    public class TxtLoadOptions : LoadOptions
    {
        public TxtLoadOptions(LoadFormat loadFormat)
        {
            SeparatorString = ",";
            Encoding = Encoding.UTF8;
        }

        public bool ConvertNumericData { get; set; }
        /// <summary>
        /// Only Encoding, SeparatorString and ConvertNumericData change how this stub loads CSV.
        /// With ConvertDateTimeData set, Aspose also turns date text into date values, which this
        /// stub keeps as text.
        /// </summary>
        public bool ConvertDateTimeData { get; set; }
        public TxtLoadStyleStrategy LoadStyleStrategy { get; set; }
        public string SeparatorString { get; set; }
        public Encoding Encoding { get; set; }
    }

    public class OoxmlSaveOptions
    {
    }

    /// <summary>PageIndex and PageCount select pages of the plain layout; the rest are kept as settings.</summary>
    public class PdfSaveOptions
    {
        public PdfSaveOptions()
        {
            PageCount = int.MaxValue;
        }

        public int PageIndex { get; set; }
        public int PageCount { get; set; }
        public Rendering.PdfCompressionCore PdfCompression { get; set; }
        public Rendering.PdfOptimizationType OptimizationType { get; set; }
        /// <summary>
        /// Formula cells are written with their stored values whatever this says. With it set,
        /// Aspose calculates formulas before writing the PDF.
        /// </summary>
        public bool CalculateFormula { get; set; }
    }

    public struct CellArea
    {
        public int StartRow, StartColumn, EndRow, EndColumn;
    }

    /// <summary>An .xlsx package opened editable over a copy in memory.</summary>
    public class Workbook : IDisposable
    {
        const string DefaultStyles = "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><fonts><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs></styleSheet>";

        MemoryStream memory;
        internal SpreadsheetDocument Package;
        Dictionary<string, uint> styleIds;
        List<string> sharedStrings;

        /// <summary>One empty sheet "Sheet1" and a minimal stylesheet (Calibri 11).</summary>
        public Workbook() : this(EmptyPackage())
        {
        }

        public Workbook(string fileName) : this(File.ReadAllBytes(fileName))
        {
        }

        public Workbook(Stream stream) : this(Streams.ReadAll(stream))
        {
        }

        public Workbook(Stream stream, LoadOptions options) : this(stream)
        {
        }

        /// <summary>A new workbook filled from a CSV file.</summary>
        public Workbook(string fileName, TxtLoadOptions options) : this()
        {
            S.SheetData data = Worksheets[0].Data;
            List<List<string>> rows = SplitCsv(File.ReadAllText(fileName, options.Encoding), options.SeparatorString);
            for (int r = 0; r < rows.Count; r++)
            {
                var row = new S.Row { RowIndex = (uint)r + 1 };
                for (int c = 0; c < rows[r].Count; c++)
                {
                    if (rows[r][c] == "")
                        continue;
                    var cell = new S.Cell { CellReference = Cells.Reference(r, c) };
                    double number;
                    if (options.ConvertNumericData && double.TryParse(rows[r][c], NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                        Cells.SetNumber(cell, number);
                    else
                        Cells.SetText(cell, rows[r][c]);
                    row.Append(cell);
                }
                if (row.HasChildren)
                    data.Append(row);
            }
        }

        Workbook(byte[] bytes)
        {
            // Anything that is not a zip package throws here, whereas Aspose.Cells also opens
            // binary .xls and other spreadsheet formats it detects from the file.
            if (bytes.Length < 2 || bytes[0] != 'P' || bytes[1] != 'K')
                throw new NotSupportedException("Only .xlsx workbooks are read (not the binary .xls).");
            Open(bytes);
        }

        void Open(byte[] bytes)
        {
            memory = new MemoryStream();
            memory.Write(bytes, 0, bytes.Length);
            Package = SpreadsheetDocument.Open(memory, true);
            styleIds = null;
            sharedStrings = null;
        }

        static byte[] EmptyPackage()
        {
            var stream = new MemoryStream();
            using (SpreadsheetDocument package = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart book = package.AddWorkbookPart();
                WorksheetPart sheet = book.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new S.Worksheet(new S.SheetData());
                book.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Name = "Sheet1", SheetId = 1, Id = book.GetIdOfPart(sheet) }));
                book.AddNewPart<WorkbookStylesPart>().Stylesheet = new S.Stylesheet(DefaultStyles);
            }
            return stream.ToArray();
        }

        static List<List<string>> SplitCsv(string text, string separator)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                        field.Append(text[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"' && field.Length == 0)
                    quoted = true;
                else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    row.Add(field.ToString());
                    field.Clear();
                    i += separator.Length - 1;
                }
                else if (c == '\n')
                {
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else if (c != '\r')
                    field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }

        public WorksheetCollection Worksheets
        {
            get
            {
                WorkbookPart book = Package.WorkbookPart;
                // Sheets whose part is not a WorksheetPart, such as chart sheets, are left out, so
                // indexes here skip them, while Aspose's collection also holds chart sheets.
                return new WorksheetCollection(this, book.Workbook.Sheets.Elements<S.Sheet>()
                    .Select(s => new Worksheet(this, book.GetPartById(s.Id) as WorksheetPart, s.Name))
                    .Where(s => s.Part != null).ToList());
            }
        }

        public CustomXmlPartCollection CustomXmlParts
        {
            get { return new CustomXmlPartCollection(Package.WorkbookPart); }
        }

        public Style CreateStyle()
        {
            return StyleAt(0);
        }

        /// <summary>Rewrites the default font (font 0) with the style's font.</summary>
        public Style DefaultStyle
        {
            set
            {
                S.Fonts fonts = Stylesheet.Fonts;
                fonts.ReplaceChild(value.FontXml.CloneNode(true), fonts.FirstChild);
                styleIds = null;
            }
        }

        public void Save(string fileName)
        {
            // This stub always writes the .xlsx package whatever the file's extension, whereas
            // Aspose picks the output format from the extension.
            File.WriteAllBytes(fileName, PackageBytes());
        }

        public void Save(string fileName, OoxmlSaveOptions options)
        {
            Save(fileName);
        }

        public void Save(string fileName, SaveFormat format)
        {
            using (FileStream file = File.Create(fileName))
                Save(file, format);
        }

        /// <summary>TabDelimited: every sheet's rows, cells joined by tabs, CRLF; Pdf: the plain renderer.</summary>
        public void Save(Stream stream, SaveFormat format)
        {
            // For TabDelimited, the rows of every sheet follow one another with nothing between
            // the sheets, whereas Aspose by default writes the active sheet only.
            byte[] bytes = format == SaveFormat.Pdf ? Pdf(0, int.MaxValue) : Encoding.UTF8.GetBytes(TabText());
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Save(string fileName, PdfSaveOptions options)
        {
            File.WriteAllBytes(fileName, Pdf(options.PageIndex, options.PageCount));
        }

        public void Dispose()
        {
            Package.Dispose();
        }

        byte[] PackageBytes()
        {
            Package.Dispose();
            byte[] bytes = memory.ToArray();
            Open(bytes);
            return bytes;
        }

        string TabText()
        {
            var text = new StringBuilder();
            foreach (Worksheet sheet in Worksheets)
                foreach (string[] row in sheet.Rows())
                    text.Append(string.Join("\t", row)).Append("\r\n");
            return text.ToString();
        }

        /// <summary>The pages of every sheet in order, pageCount of them from pageIndex on.</summary>
        byte[] Pdf(int pageIndex, int pageCount)
        {
            return PageRenderer.Write(Worksheets.SelectMany(s => s.Pages()).Skip(pageIndex).Take(pageCount)
                .Select(page => PageRenderer.Layout(page.Lines.Select(line => new PageItem { Text = line }), page.Format)[0]));
        }

        internal string Text(S.Cell cell)
        {
            string value = cell.CellValue == null ? "" : cell.CellValue.Text;
            if (cell.DataType == null)
                return value;
            if (cell.DataType.Value == S.CellValues.SharedString)
            {
                if (sharedStrings == null)
                {
                    SharedStringTablePart table = Package.WorkbookPart.SharedStringTablePart;
                    sharedStrings = table == null ? new List<string>() : table.SharedStringTable.Elements<S.SharedStringItem>().Select(s => s.InnerText).ToList();
                }
                return sharedStrings[int.Parse(value)];
            }
            if (cell.DataType.Value == S.CellValues.InlineString)
                return cell.InlineString == null ? "" : cell.InlineString.InnerText;
            return value;
        }

        internal S.Stylesheet Stylesheet
        {
            get
            {
                WorkbookStylesPart part = Package.WorkbookPart.WorkbookStylesPart ?? Package.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                if (part.Stylesheet == null)
                    part.Stylesheet = new S.Stylesheet(DefaultStyles);
                return part.Stylesheet;
            }
        }

        internal Style StyleAt(uint xfIndex)
        {
            S.Stylesheet styles = Stylesheet;
            var xf = (S.CellFormat)styles.CellFormats.ElementAt((int)xfIndex).CloneNode(true);
            return new Style(xf,
                (S.Font)styles.Fonts.ElementAt((int)(xf.FontId == null ? 0 : xf.FontId.Value)).CloneNode(true),
                (S.Fill)styles.Fills.ElementAt((int)(xf.FillId == null ? 0 : xf.FillId.Value)).CloneNode(true),
                (S.Border)styles.Borders.ElementAt((int)(xf.BorderId == null ? 0 : xf.BorderId.Value)).CloneNode(true));
        }

        /// <summary>The style's cell format index; each font, fill, border and format is stored once.</summary>
        internal uint Register(Style style)
        {
            S.Stylesheet styles = Stylesheet;
            style.Xf.FontId = Index(styles.Fonts, style.FontXml);
            style.Xf.FillId = Index(styles.Fills, style.FillXml);
            style.Xf.BorderId = Index(styles.Borders, style.BorderXml);
            return Index(styles.CellFormats, style.Xf);
        }

        uint Index(OpenXmlElement list, OpenXmlElement item)
        {
            if (styleIds == null)
            {
                styleIds = new Dictionary<string, uint>();
                S.Stylesheet styles = Stylesheet;
                foreach (OpenXmlElement known in new OpenXmlElement[] { styles.Fonts, styles.Fills, styles.Borders, styles.CellFormats })
                    for (int i = known.ChildElements.Count - 1; i >= 0; i--)
                        styleIds[known.LocalName + known.ChildElements[i].OuterXml] = (uint)i;
            }
            string key = list.LocalName + item.OuterXml;
            uint id;
            if (!styleIds.TryGetValue(key, out id))
            {
                id = (uint)list.ChildElements.Count;
                list.AppendChild(item.CloneNode(true));
                list.SetAttribute(new OpenXmlAttribute("count", "", (id + 1).ToString(CultureInfo.InvariantCulture)));
                styleIds[key] = id;
            }
            return id;
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        readonly Workbook book;
        readonly List<Worksheet> sheets;

        internal WorksheetCollection(Workbook book, List<Worksheet> sheets)
        {
            this.book = book;
            this.sheets = sheets;
        }

        public Worksheet this[int index]
        {
            get { return sheets[index]; }
        }

        public IEnumerable<Name> Names
        {
            get
            {
                S.DefinedNames names = book.Package.WorkbookPart.Workbook.DefinedNames;
                return names == null ? new List<Name>() : names.Elements<S.DefinedName>().Select(n => new Name(this, n.Name, n.Text)).ToList();
            }
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Name
    {
        readonly WorksheetCollection sheets;
        readonly string formula;

        internal Name(WorksheetCollection sheets, string text, string formula)
        {
            this.sheets = sheets;
            Text = text;
            this.formula = formula;
        }

        public string Text { get; private set; }

        /// <summary>The range of "Sheet!$A$1[:$B$2]"; null when the name is no plain range.</summary>
        public Range GetRange()
        {
            Match m = Regex.Match(formula ?? "", @"^(?:'((?:[^']|'')+)'|([^'!]+))!(\$?[A-Z]+\$?\d+)(?::(\$?[A-Z]+\$?\d+))?$");
            if (!m.Success)
                return null;
            string sheetName = m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value;
            Worksheet sheet = sheets.FirstOrDefault(s => s.Name == sheetName);
            return sheet == null ? null : sheet.Cells.CreateRange(m.Groups[3].Value, m.Groups[4].Success ? m.Groups[4].Value : m.Groups[3].Value);
        }
    }

    internal class SheetPage
    {
        public int FirstRow, LastRow, Columns;
        public PageFormat Format;
        public List<string> Lines = new List<string>();
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly WorksheetPart Part;
        internal readonly string Name;
        internal readonly S.Worksheet Xml;

        internal Worksheet(Workbook book, WorksheetPart part, string name)
        {
            Book = book;
            Part = part;
            Name = name;
            Xml = part == null ? null : part.Worksheet;
        }

        internal S.SheetData Data
        {
            get { return Xml.GetFirstChild<S.SheetData>(); }
        }

        public Cells Cells
        {
            get { return new Cells(this); }
        }

        public PageSetup PageSetup
        {
            get { return new PageSetup(this); }
        }

        public Drawing.ShapeCollection Shapes
        {
            get
            {
                DrawingsPart drawing = Part.DrawingsPart;
                return new Drawing.ShapeCollection(drawing == null ? new List<Drawing.Shape>()
                    : drawing.WorksheetDrawing.Descendants<Xdr.Shape>().Select(s => new Drawing.Shape(this, s)).ToList());
            }
        }

        public Protection Protection
        {
            get { return new Protection(this); }
        }

        public bool IsProtected
        {
            get
            {
                S.SheetProtection protection = Xml.GetFirstChild<S.SheetProtection>();
                return protection != null && protection.Sheet != null && protection.Sheet.Value;
            }
        }

        public void Protect(ProtectionType type)
        {
            Child<S.SheetProtection>().Sheet = true;
        }

        /// <summary>A row's height in EMU: its own, else the sheet's default, else 15 pt.</summary>
        internal long RowHeight(int row)
        {
            S.Row found = Data.Elements<S.Row>().FirstOrDefault(r => r.RowIndex.Value == row + 1);
            S.SheetFormatProperties format = Xml.SheetFormatProperties;
            double points = found != null && found.Height != null ? found.Height.Value : format != null && format.DefaultRowHeight != null ? format.DefaultRowHeight.Value : 15;
            return (long)(points * 12700);
        }

        /// <summary>A cell area per page of the plain layout, from PageIndex on, at most PageCount.</summary>
        public CellArea[] GetPrintingPageBreaks(Rendering.ImageOrPrintOptions options)
        {
            return Pages().Skip(options.PageIndex).Take(options.PageCount)
                .Select(p => new CellArea { StartRow = p.FirstRow, EndRow = p.LastRow, StartColumn = 0, EndColumn = p.Columns - 1 }).ToArray();
        }

        /// <summary>Each used column as wide as its longest text.</summary>
        public void AutoFitColumns()
        {
            List<string[]> rows = Rows();
            int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            for (int c = 0; c < columns; c++)
            {
                int longest = rows.Where(r => c < r.Length && r[c] != null).Select(r => r[c].Length).DefaultIfEmpty(0).Max();
                if (longest > 0)
                    EditColumn(c, col =>
                    {
                        // The width is the longest text's character count plus one, with no font
                        // measurement, whereas Aspose measures the rendered text in its fonts.
                        col.Width = longest + 1;
                        col.CustomWidth = true;
                        col.BestFit = true;
                    });
            }
        }

        /// <summary>Each row's texts from column 0 to its last cell (null where empty).</summary>
        internal List<string[]> Rows()
        {
            var rows = new List<string[]>();
            foreach (S.Row row in Data.Elements<S.Row>())
            {
                while (rows.Count < row.RowIndex.Value - 1)
                    rows.Add(new string[0]);
                S.Cell last = row.Elements<S.Cell>().LastOrDefault();
                var texts = new string[last == null ? 0 : Cells.ColumnOf(last) + 1];
                foreach (S.Cell cell in row.Elements<S.Cell>())
                    texts[Cells.ColumnOf(cell)] = Book.Text(cell);
                rows.Add(texts);
            }
            return rows;
        }

        /// <summary>The plain layout: a row a line (cut at the page width), as many a page as its height allows.</summary>
        internal List<SheetPage> Pages()
        {
            // The sheet's own paper (Letter, or A4: paper size 9), orientation and margins (inches).
            var format = new PageFormat();
            S.PageSetup setup = Xml.GetFirstChild<S.PageSetup>();
            S.PageMargins margins = Xml.GetFirstChild<S.PageMargins>();
            if (setup?.PaperSize?.Value == 9) { format.Width = 595; format.Height = 842; }
            if (setup?.Orientation?.Value == S.OrientationValues.Landscape) { double w = format.Width; format.Width = format.Height; format.Height = w; }
            if (margins != null) { format.Left = margins.Left * 72; format.Right = margins.Right * 72; format.Top = margins.Top * 72; format.Bottom = margins.Bottom * 72; }
            int chars = Math.Max(1, (int)((format.Width - format.Left - format.Right) / PageRenderer.CharWidth));
            int perPage = Math.Max(1, (int)((format.Height - format.Top - format.Bottom) / PageRenderer.LineHeight));
            List<string[]> rows = Rows();
            int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            var pages = new List<SheetPage>();
            for (int r = 0; r < rows.Count; r++)
            {
                string text = string.Join(" ", rows[r]).Replace('\r', ' ').Replace('\n', ' ').Replace('\v', ' ');
                var lines = new List<string>();
                for (int i = 0; i == 0 || i < text.Length; i += chars)
                    lines.Add(text.Substring(i, Math.Min(chars, text.Length - i)));
                SheetPage page = pages.LastOrDefault();
                if (page == null || page.Lines.Count + lines.Count > perPage)
                    pages.Add(page = new SheetPage { FirstRow = r, Columns = columns, Format = format });
                page.LastRow = r;
                page.Lines.AddRange(lines);
            }
            return pages;
        }

        /// <summary>The worksheet's child of type T, created in its schema place when missing.</summary>
        internal T Child<T>() where T : OpenXmlElement, new()
        {
            T child = Xml.GetFirstChild<T>();
            if (child == null)
                Xml.AddChild(child = new T());
            return child;
        }

        /// <summary>Edits one column's &lt;col&gt;, split out of its range and merged back with equal neighbours.</summary>
        internal void EditColumn(int index, Action<S.Column> edit)
        {
            uint n = (uint)index + 1;
            S.Columns cols = Child<S.Columns>();
            S.Column col = cols.Elements<S.Column>().FirstOrDefault(c => c.Max.Value >= n);
            if (col == null || col.Min.Value > n)
            {
                var added = new S.Column { Min = n, Max = n, Width = Xml.SheetFormatProperties?.DefaultColumnWidth?.Value ?? 9.140625 };
                if (col == null)
                    cols.Append(added);
                else
                    col.InsertBeforeSelf(added);
                col = added;
            }
            else
            {
                if (col.Min.Value < n)
                {
                    var before = (S.Column)col.CloneNode(true);
                    before.Max = n - 1;
                    col.InsertBeforeSelf(before);
                }
                if (col.Max.Value > n)
                {
                    var after = (S.Column)col.CloneNode(true);
                    after.Min = n + 1;
                    col.InsertAfterSelf(after);
                }
                col.Min = n;
                col.Max = n;
            }
            edit(col);
            col = Merge(col.PreviousSibling<S.Column>(), col);
            Merge(col, col.NextSibling<S.Column>());
        }

        static S.Column Merge(S.Column first, S.Column second)
        {
            if (first == null || second == null || first.Max.Value + 1 != second.Min.Value || ColumnAttributes(first) != ColumnAttributes(second))
                return second ?? first;
            first.Max = second.Max;
            second.Remove();
            return first;
        }

        static string ColumnAttributes(S.Column col)
        {
            return string.Join(";", col.GetAttributes().Where(a => a.LocalName != "min" && a.LocalName != "max").Select(a => a.LocalName + "=" + a.Value));
        }
    }

    public class RowCollection
    {
        readonly Worksheet sheet;

        internal RowCollection(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public int Count
        {
            get { return sheet.Data.Elements<S.Row>().Count(r => r.Elements<S.Cell>().Any()); }
        }
    }

    public class Cells
    {
        readonly Worksheet sheet;

        internal Cells(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(sheet, row, column); }
        }

        public Cell this[string cellName]
        {
            get
            {
                int row, column;
                Parse(cellName, out row, out column);
                return new Cell(sheet, row, column);
            }
        }

        public RowCollection Rows
        {
            get { return new RowCollection(sheet); }
        }

        public ColumnCollection Columns
        {
            get { return new ColumnCollection(sheet); }
        }

        public double StandardHeight
        {
            set
            {
                S.SheetFormatProperties format = sheet.Xml.SheetFormatProperties ?? (sheet.Xml.SheetFormatProperties = new S.SheetFormatProperties());
                format.DefaultRowHeight = value;
                format.CustomHeight = true;
            }
        }

        /// <summary>
        /// updateReference is ignored: only the cells' own references move left. Column widths and
        /// formulas that point at the moved cells keep their old columns, whereas Aspose with
        /// updateReference set also updates formula references.
        /// </summary>
        public void DeleteColumns(int columnIndex, int totalColumns, bool updateReference)
        {
            foreach (S.Cell cell in sheet.Data.Descendants<S.Cell>().ToList())
            {
                int row, column;
                Parse(cell.CellReference, out row, out column);
                if (column >= columnIndex + totalColumns)
                    cell.CellReference = Reference(row, column - totalColumns);
                else if (column >= columnIndex)
                    cell.Remove();
            }
        }

        public Range CreateRange(string upperLeftCell, string lowerRightCell)
        {
            int row, column, lastRow, lastColumn;
            Parse(upperLeftCell, out row, out column);
            Parse(lowerRightCell, out lastRow, out lastColumn);
            return CreateRange(row, column, lastRow - row + 1, lastColumn - column + 1);
        }

        public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            if (totalRows < 1 || totalColumns < 1)
                throw new ArgumentException("A range holds at least one row and one column.");
            return new Range(sheet, firstRow, firstColumn, totalRows, totalColumns);
        }

        internal static string Reference(int row, int column)
        {
            string letters = "";
            for (int c = column + 1; c > 0; c = (c - 1) / 26)
                letters = (char)('A' + (c - 1) % 26) + letters;
            return letters + (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"B3" or "$B$3" as 0-based row and column.</summary>
        internal static void Parse(string reference, out int row, out int column)
        {
            reference = reference.Replace("$", "");
            int i = 0;
            column = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++)
                column = column * 26 + char.ToUpperInvariant(reference[i]) - 'A' + 1;
            column--;
            row = int.Parse(reference.Substring(i), CultureInfo.InvariantCulture) - 1;
        }

        internal static int ColumnOf(S.Cell cell)
        {
            int row, column;
            Parse(cell.CellReference, out row, out column);
            return column;
        }

        internal static void SetText(S.Cell cell, string text)
        {
            Clear(cell);
            cell.DataType = S.CellValues.InlineString;
            cell.InlineString = new S.InlineString(new S.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        }

        internal static void SetNumber(S.Cell cell, double number)
        {
            Clear(cell);
            cell.CellValue = new S.CellValue(number.ToString("R", CultureInfo.InvariantCulture));
        }

        internal static void Clear(S.Cell cell)
        {
            cell.CellFormula = null;
            cell.CellValue = null;
            cell.InlineString = null;
            cell.DataType = null;
        }
    }

    /// <summary>A cell by position; its element is created when written.</summary>
    public class Cell
    {
        readonly Worksheet sheet;
        readonly int row, column;

        internal Cell(Worksheet sheet, int row, int column)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
        }

        internal S.Cell Find(bool create)
        {
            S.SheetData data = sheet.Data;
            uint index = (uint)row + 1;
            S.Row found = data.Elements<S.Row>().FirstOrDefault(r => r.RowIndex.Value >= index);
            if (found == null || found.RowIndex.Value != index)
            {
                if (!create)
                    return null;
                var added = new S.Row { RowIndex = index };
                if (found == null)
                    data.Append(added);
                else
                    found.InsertBeforeSelf(added);
                found = added;
            }
            S.Cell next = found.Elements<S.Cell>().FirstOrDefault(c => Cells.ColumnOf(c) >= column);
            if (next != null && Cells.ColumnOf(next) == column)
                return next;
            if (!create)
                return null;
            var cell = new S.Cell { CellReference = Cells.Reference(row, column) };
            if (next == null)
                found.Append(cell);
            else
                next.InsertBeforeSelf(cell);
            return cell;
        }

        public void PutValue(string stringValue)
        {
            Cells.SetText(Find(true), stringValue);
        }

        public Style GetStyle()
        {
            S.Cell cell = Find(false);
            return sheet.Book.StyleAt(cell == null || cell.StyleIndex == null ? 0 : cell.StyleIndex.Value);
        }

        public void SetStyle(Style style)
        {
            Find(true).StyleIndex = sheet.Book.Register(style);
        }

        internal void ApplyStyle(Style style, StyleFlag flag)
        {
            SetStyle(flag.Applied(GetStyle(), style));
        }

        /// <summary>With convert, number text becomes a number, date text a date (date format when setStyle).</summary>
        public void PutValue(string stringValue, bool isConverted, bool setStyle)
        {
            S.Cell cell = Find(true);
            double number;
            DateTime date;
            if (isConverted && double.TryParse(stringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                Cells.SetNumber(cell, number);
            else if (isConverted && DateTime.TryParse(stringValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out date) && date.Year >= 1900)
            {
                Cells.SetNumber(cell, date.ToOADate());
                if (setStyle)
                {
                    Style style = GetStyle();
                    style.Xf.NumberFormatId = 14;
                    SetStyle(style);
                }
            }
            else
                Cells.SetText(cell, stringValue);
        }

        /// <summary>General for number format 0 or a custom format whose code is General, else Number.</summary>
        public NumberCategoryType NumberCategoryType
        {
            get
            {
                uint id = GetStyle().Xf.NumberFormatId?.Value ?? 0;
                S.NumberingFormats formats = sheet.Book.Stylesheet.NumberingFormats;
                bool general = id == 0 || formats != null && formats.Elements<S.NumberingFormat>().Any(f => f.NumberFormatId?.Value == id
                    && string.Equals(f.FormatCode?.Value, "General", StringComparison.OrdinalIgnoreCase));
                return general ? NumberCategoryType.General : NumberCategoryType.Number;
            }
        }
    }

    public class ColumnCollection
    {
        readonly Worksheet sheet;

        internal ColumnCollection(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Column this[int columnIndex]
        {
            get { return new Column(sheet, columnIndex); }
        }
    }

    /// <summary>A column style, written as merged &lt;col&gt; ranges; applying it also restyles the column's cells.</summary>
    public class Column
    {
        readonly Worksheet sheet;
        readonly int index;

        internal Column(Worksheet sheet, int index)
        {
            this.sheet = sheet;
            this.index = index;
        }

        public Style GetStyle()
        {
            S.Columns cols = sheet.Xml.GetFirstChild<S.Columns>();
            S.Column col = cols == null ? null : cols.Elements<S.Column>().FirstOrDefault(c => c.Min.Value <= index + 1 && c.Max.Value >= index + 1);
            return sheet.Book.StyleAt(col == null || col.Style == null ? 0 : col.Style.Value);
        }

        public void ApplyStyle(Style style, StyleFlag flag)
        {
            uint id = sheet.Book.Register(flag.Applied(GetStyle(), style));
            sheet.EditColumn(index, col => col.Style = id);
            foreach (S.Row row in sheet.Data.Elements<S.Row>())
                if (row.LastChild is S.Cell last && Cells.ColumnOf(last) >= index && row.Elements<S.Cell>().Any(c => Cells.ColumnOf(c) == index))
                    new Cell(sheet, (int)row.RowIndex.Value - 1, index).ApplyStyle(style, flag);
        }
    }

    public class Range
    {
        readonly Worksheet sheet;
        readonly int firstRow, firstColumn, rows, columns;

        internal Range(Worksheet sheet, int firstRow, int firstColumn, int rows, int columns)
        {
            this.sheet = sheet;
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.rows = rows;
            this.columns = columns;
        }

        IEnumerable<Cell> All()
        {
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    yield return new Cell(sheet, firstRow + r, firstColumn + c);
        }

        public Worksheet Worksheet
        {
            get { return sheet; }
        }

        public int FirstRow
        {
            get { return firstRow; }
        }

        public int FirstColumn
        {
            get { return firstColumn; }
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(sheet, firstRow + row, firstColumn + column); }
        }

        /// <summary>"" blanks every cell; other values are put as text.</summary>
        public object Value
        {
            set
            {
                string text = System.Convert.ToString(value, CultureInfo.CurrentCulture);
                foreach (Cell cell in All())
                    if (text == "")
                        Cells.Clear(cell.Find(true));
                    else
                        cell.PutValue(text);
            }
        }

        /// <summary>On every cell of the range (StyleFlag.All: the whole style; Locked: only IsLocked).</summary>
        public void ApplyStyle(Style style, StyleFlag flag)
        {
            foreach (Cell cell in All())
                cell.ApplyStyle(style, flag);
        }

        public void PutValue(string stringValue, bool isConverted, bool setStyle)
        {
            foreach (Cell cell in All())
                cell.PutValue(stringValue, isConverted, setStyle);
        }
    }

    public class StyleFlag
    {
        public bool All { get; set; }
        public bool Locked { get; set; }

        internal Style Applied(Style current, Style style)
        {
            if (All)
                return style;
            if (Locked)
                current.IsLocked = style.IsLocked;
            return current;
        }
    }

    /// <summary>Copies of a cell format and its font, fill and border; registered in the stylesheet when applied.</summary>
    public class Style
    {
        internal readonly S.CellFormat Xf;
        internal readonly S.Font FontXml;
        internal readonly S.Fill FillXml;
        internal readonly S.Border BorderXml;

        internal Style(S.CellFormat xf, S.Font font, S.Fill fill, S.Border border)
        {
            Xf = xf;
            FontXml = font;
            FillXml = fill;
            BorderXml = border;
            Font = new Font(font);
        }

        public Font Font { get; private set; }

        public Color ForegroundColor
        {
            set { PatternFill.ForegroundColor = new S.ForegroundColor { Rgb = Hex(value) }; }
        }

        public BackgroundType Pattern
        {
            set { PatternFill.PatternType = value == BackgroundType.Solid ? S.PatternValues.Solid : S.PatternValues.None; }
        }

        S.PatternFill PatternFill
        {
            get { return FillXml.PatternFill ?? (FillXml.PatternFill = new S.PatternFill()); }
        }

        public void SetBorder(BorderType borderType, CellBorderType borderStyle, Color borderColor)
        {
            var color = new S.Color { Rgb = Hex(borderColor) };
            S.BorderStyleValues style = borderStyle == CellBorderType.Thin ? S.BorderStyleValues.Thin : S.BorderStyleValues.None;
            if (borderType == BorderType.LeftBorder)
                BorderXml.LeftBorder = new S.LeftBorder(color) { Style = style };
            else if (borderType == BorderType.RightBorder)
                BorderXml.RightBorder = new S.RightBorder(color) { Style = style };
            else if (borderType == BorderType.TopBorder)
                BorderXml.TopBorder = new S.TopBorder(color) { Style = style };
            else
                BorderXml.BottomBorder = new S.BottomBorder(color) { Style = style };
        }

        /// <summary>The cell format's protection (locked unless it says otherwise).</summary>
        public bool IsLocked
        {
            get { return Xf.Protection == null || Xf.Protection.Locked == null || Xf.Protection.Locked.Value; }
            set
            {
                (Xf.Protection ?? (Xf.Protection = new S.Protection())).Locked = value;
                Xf.ApplyProtection = true;
            }
        }

        internal static string Hex(Color color)
        {
            return color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    public class Font
    {
        internal readonly S.Font Xml;

        internal Font(S.Font xml)
        {
            Xml = xml;
        }

        public string Name
        {
            set { Xml.FontName = new S.FontName { Val = value }; }
        }

        public int Size
        {
            get { return Xml.FontSize == null ? 11 : (int)Xml.FontSize.Val.Value; }
            set { Xml.FontSize = new S.FontSize { Val = value }; }
        }

        public Color Color
        {
            set { Xml.Color = new S.Color { Rgb = Style.Hex(value) }; }
        }

        public bool IsBold
        {
            set { Xml.Bold = value ? new S.Bold() : null; }
        }
    }

    /// <summary>Header and footer sections 0-2: the left, center and right parts (&amp;L &amp;C &amp;R) of oddHeader and oddFooter.</summary>
    public class PageSetup
    {
        readonly Worksheet sheet;

        internal PageSetup(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        string Script(bool footer)
        {
            S.HeaderFooter hf = sheet.Xml.GetFirstChild<S.HeaderFooter>();
            OpenXmlLeafTextElement script = hf == null ? null : footer ? (OpenXmlLeafTextElement)hf.OddFooter : hf.OddHeader;
            return script == null ? "" : script.Text;
        }

        public string GetHeader(int section)
        {
            return Sections(Script(false))[section];
        }

        public string GetFooter(int section)
        {
            return Sections(Script(true))[section];
        }

        public void SetHeader(int section, string headerScript)
        {
            sheet.Child<S.HeaderFooter>().OddHeader = new S.OddHeader(Join(Script(false), section, headerScript));
        }

        public void SetFooter(int section, string footerScript)
        {
            sheet.Child<S.HeaderFooter>().OddFooter = new S.OddFooter(Join(Script(true), section, footerScript));
        }

        /// <summary>The left, center and right parts; text before any section code is centered.</summary>
        static string[] Sections(string script)
        {
            var parts = new[] { "", "", "" };
            int current = 1;
            for (int i = 0; i < script.Length; i++)
            {
                int section = script[i] == '&' && i + 1 < script.Length ? "LCR".IndexOf(script[i + 1]) : -1;
                if (section >= 0)
                    current = section;
                else if (script[i] == '&' && i + 1 < script.Length)
                    parts[current] += script.Substring(i, 2);
                else
                    parts[current] += script[i];
                if (script[i] == '&')
                    i++;
            }
            return parts;
        }

        static string Join(string script, int section, string text)
        {
            string[] parts = Sections(script);
            parts[section] = text;
            return (parts[0] == "" ? "" : "&L" + parts[0]) + (parts[1] == "" ? "" : "&C" + parts[1]) + (parts[2] == "" ? "" : "&R" + parts[2]);
        }
    }

    /// <summary>The Allow flags are the sheetProtection attributes, which say what is protected.</summary>
    public class Protection
    {
        readonly Worksheet sheet;

        internal Protection(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        S.SheetProtection Xml
        {
            get { return sheet.Child<S.SheetProtection>(); }
        }

        public bool AllowDeletingRow { set { Xml.DeleteRows = !value; } }
        public bool AllowDeletingColumn { set { Xml.DeleteColumns = !value; } }
        public bool AllowEditingContent { set { Xml.Sheet = !value; } }
        public bool AllowEditingObject { set { Xml.Objects = !value; } }
        public bool AllowEditingScenario { set { Xml.Scenarios = !value; } }
        public bool AllowFiltering { set { Xml.AutoFilter = !value; } }
        public bool AllowFormattingCell { set { Xml.FormatCells = !value; } }
        public bool AllowFormattingColumn { set { Xml.FormatColumns = !value; } }
        public bool AllowFormattingRow { set { Xml.FormatRows = !value; } }
        public bool AllowInsertingColumn { set { Xml.InsertColumns = !value; } }
        public bool AllowInsertingHyperlink { set { Xml.InsertHyperlinks = !value; } }
        public bool AllowInsertingRow { set { Xml.InsertRows = !value; } }
        public bool AllowSelectingLockedCell { set { Xml.SelectLockedCells = !value; } }
        public bool AllowSelectingUnlockedCell { set { Xml.SelectUnlockedCells = !value; } }
        public bool AllowSorting { set { Xml.Sort = !value; } }
    }

    public class CustomXmlPart
    {
        internal readonly DocumentFormat.OpenXml.Packaging.CustomXmlPart Part;

        internal CustomXmlPart(DocumentFormat.OpenXml.Packaging.CustomXmlPart part)
        {
            Part = part;
        }

        public byte[] Data
        {
            get
            {
                using (Stream stream = Part.GetStream())
                    return Streams.ReadAll(stream);
            }
            set
            {
                using (var stream = new MemoryStream(value))
                    Part.FeedData(stream);
            }
        }
    }

    public class CustomXmlPartCollection : IEnumerable<CustomXmlPart>
    {
        readonly WorkbookPart book;

        internal CustomXmlPartCollection(WorkbookPart book)
        {
            this.book = book;
        }

        List<CustomXmlPart> Parts
        {
            get { return book.CustomXmlParts.Select(p => new CustomXmlPart(p)).ToList(); }
        }

        public int Count
        {
            get { return Parts.Count; }
        }

        public CustomXmlPart this[int index]
        {
            get { return Parts[index]; }
        }

        public void RemoveAt(int index)
        {
            book.DeletePart(Parts[index].Part);
        }

        public void Add(byte[] data, byte[] shemaData)
        {
            // shemaData is ignored, so no schema is stored with the new part, whereas Aspose keeps
            // it as the part's schema data.
            DocumentFormat.OpenXml.Packaging.CustomXmlPart part = book.AddCustomXmlPart(CustomXmlPartType.CustomXml);
            using (var stream = new MemoryStream(data))
                part.FeedData(stream);
            part.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DocumentFormat.OpenXml.CustomXmlDataProperties.DataStoreItem
            {
                ItemId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"
            };
        }

        public IEnumerator<CustomXmlPart> GetEnumerator()
        {
            return Parts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Aspose.Cells.Rendering
{
    public enum PdfCompressionCore { Flate }
    public enum PdfOptimizationType { Standard, MinimumSize }

    public class ImageOrPrintOptions
    {
        public int PageIndex { get; set; }
        public int PageCount { get; set; }
    }
}

namespace Aspose.Cells.Drawing
{
    public enum PlacementType { MoveAndSize }

    public class ShapeCollection
    {
        readonly List<Shape> shapes;

        internal ShapeCollection(List<Shape> shapes)
        {
            this.shapes = shapes;
        }

        public int Count
        {
            get { return shapes.Count; }
        }

        public Shape this[int index]
        {
            get { return shapes[index]; }
        }
    }

    /// <summary>A drawing shape (xdr:sp) and its text body.</summary>
    public class Shape
    {
        readonly Worksheet sheet;
        readonly Xdr.Shape xml;

        internal Shape(Worksheet sheet, Xdr.Shape xml)
        {
            this.sheet = sheet;
            this.xml = xml;
        }

        public string Name
        {
            get { return xml.NonVisualShapeProperties.NonVisualDrawingProperties.Name; }
        }

        IEnumerable<A.Paragraph> Paragraphs
        {
            get { return xml.TextBody == null ? Enumerable.Empty<A.Paragraph>() : xml.TextBody.Elements<A.Paragraph>(); }
        }

        public string Text
        {
            get { return string.Join("\n", Paragraphs.Select(p => p.InnerText)); }
        }

        A.RunProperties FirstRun
        {
            get
            {
                A.Run run = Paragraphs.SelectMany(p => p.Elements<A.Run>()).FirstOrDefault();
                return run == null ? null : run.RunProperties;
            }
        }

        public Font Font
        {
            get
            {
                A.RunProperties run = FirstRun;
                // The returned font is a detached element that carries only the first run's size.
                // Setting Name, Color, IsBold or Size on it changes nothing in the shape, whereas
                // Aspose's Shape.Font edits the shape's text.
                return new Font(new S.Font(new S.FontSize { Val = run == null || run.FontSize == null ? 11 : run.FontSize.Value / 100.0 }));
            }
        }

        /// <summary>Get: the text in a Font tag styled as the first run. Set: P, Font, BR and "\n" back to paragraphs and runs.</summary>
        public string HtmlText
        {
            get
            {
                A.RunProperties run = FirstRun;
                A.LatinFont latin = run == null ? null : run.GetFirstChild<A.LatinFont>();
                A.RgbColorModelHex color = run == null ? null : run.Descendants<A.RgbColorModelHex>().FirstOrDefault();
                bool underline = run != null && run.Underline != null && run.Underline.Value != A.TextUnderlineValues.None;
                return "<Font Style=\"FONT-FAMILY: " + (latin == null ? "Calibri" : latin.Typeface.Value) + ";FONT-SIZE: " + Font.Size + "pt;COLOR: #"
                    + (color == null ? "000000" : color.Val.Value) + ";" + (underline ? "TEXT-DECORATION: underline;" : "") + "\">"
                    + WebUtility.HtmlEncode(Text).Replace("\n", "<br>") + "</Font>";
            }
            set
            {
                var paragraphs = new List<A.Paragraph> { new A.Paragraph() };
                var styles = new Stack<string>();
                styles.Push("");
                foreach (Match m in Regex.Matches(value, @"<(/?)(\w+)([^>]*)>|[^<]+"))
                {
                    string tag = m.Groups[2].Value.ToLowerInvariant(), end = m.Groups[1].Value;
                    if (tag == "br" || tag == "p" && end == "" && paragraphs.Last().HasChildren)
                        paragraphs.Add(new A.Paragraph());
                    else if (tag == "font" && end == "")
                        styles.Push(Regex.Match(m.Groups[3].Value, "Style=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value);
                    else if (tag == "font" && styles.Count > 1)
                        styles.Pop();
                    else if (!m.Groups[2].Success)
                    {
                        string[] lines = WebUtility.HtmlDecode(m.Value).Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (i > 0)
                                paragraphs.Add(new A.Paragraph());
                            if (lines[i] != "")
                                paragraphs.Last().Append(Run(lines[i], styles.Peek()));
                        }
                    }
                }
                foreach (A.Paragraph old in Paragraphs.ToList())
                    old.Remove();
                xml.TextBody.Append(paragraphs);
            }
        }

        static A.Run Run(string text, string style)
        {
            var props = new A.RunProperties();
            double size;
            if (double.TryParse(StyleValue(style, "FONT-SIZE").Replace("pt", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                props.FontSize = (int)(size * 100);
            if (StyleValue(style, "TEXT-DECORATION") == "underline")
                props.Underline = A.TextUnderlineValues.Single;
            string color = StyleValue(style, "COLOR").TrimStart('#');
            if (color != "")
                props.Append(new A.SolidFill(new A.RgbColorModelHex { Val = color }));
            string family = StyleValue(style, "FONT-FAMILY");
            if (family != "")
                props.Append(new A.LatinFont { Typeface = family });
            return new A.Run(props, new A.Text(text));
        }

        static string StyleValue(string style, string name)
        {
            return Regex.Match(style, name + @"\s*:\s*([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        }

        public bool IsTextWrapped
        {
            set { xml.TextBody.BodyProperties.Wrap = value ? A.TextWrappingValues.Square : A.TextWrappingValues.None; }
        }

        OpenXmlElement Anchor
        {
            get { return xml.Ancestors().First(a => a.GetFirstChild<Xdr.ClientData>() != null); }
        }

        public PlacementType Placement
        {
            set
            {
                var anchor = Anchor as Xdr.TwoCellAnchor;
                if (anchor != null)
                    anchor.EditAs = Xdr.EditAsValues.TwoCell;
            }
        }

        public TextBody TextBody
        {
            get { return new TextBody(xml.TextBody.BodyProperties); }
        }

        public bool IsLocked
        {
            set
            {
                Anchor.GetFirstChild<Xdr.ClientData>().LockWithSheet = value;
            }
        }

        /// <summary>[width, height] in pixels of the text's lines at the first run's size.</summary>
        public int[] CalculateTextSize()
        {
            string[] lines = Text.Split('\n');
            double pixels = Font.Size * 96 / 72.0;
            return new[] { (int)Math.Ceiling(lines.Max(l => l.Length) * pixels / 2), (int)Math.Ceiling(lines.Length * pixels * 1.2) };
        }

        /// <summary>The height in pixels: the anchor's extent, or a two-cell anchor's bottom row and offset.</summary>
        public int Height
        {
            set
            {
                Xdr.Extent extent = Anchor.GetFirstChild<Xdr.Extent>();
                if (extent != null)
                    extent.Cy = value * 9525L;
                var anchor = Anchor as Xdr.TwoCellAnchor;
                if (anchor == null)
                    return;
                int row = int.Parse(anchor.FromMarker.RowId.Text, CultureInfo.InvariantCulture);
                long offset = long.Parse(anchor.FromMarker.RowOffset.Text, CultureInfo.InvariantCulture) + value * 9525L;
                for (long height = sheet.RowHeight(row); offset >= height; height = sheet.RowHeight(++row))
                    offset -= height;
                anchor.ToMarker.RowId.Text = row.ToString(CultureInfo.InvariantCulture);
                anchor.ToMarker.RowOffset.Text = offset.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public class TextBody
    {
        readonly A.BodyProperties body;

        internal TextBody(A.BodyProperties body)
        {
            this.body = body;
        }

        public TextAlignment TextAlignment
        {
            get { return new TextAlignment(body); }
        }
    }

    public class TextAlignment
    {
        readonly A.BodyProperties body;

        internal TextAlignment(A.BodyProperties body)
        {
            this.body = body;
        }

        public bool AutoSize
        {
            set
            {
                body.RemoveAllChildren<A.NoAutoFit>();
                body.RemoveAllChildren<A.NormalAutoFit>();
                body.RemoveAllChildren<A.ShapeAutoFit>();
                if (value)
                    body.InsertAfter(new A.ShapeAutoFit(), body.PresetTextWarp);
            }
        }
    }
}
