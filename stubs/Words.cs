// Stand-in for Aspose.Words (not served here): the members src/ calls. DocumentFormat.OpenXml holds the
// document as a .docx package, HtmlAgilityPack imports HTML, MimeKit reads MHTML, and the plain renderer
// (PageRenderer.cs) lays out and writes the PDF. The old binary .doc is not read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aspose.Words.Drawing;
using Aspose.Words.Loading;
using Aspose.Words.Markup;
using Aspose.Words.Saving;
using Aspose.Words.Settings;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using HtmlAgilityPack;
using MimeKit;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        /// <summary>
        /// SetLicense always throws here, whatever name it is given. Aspose.Words applies a licence
        /// file it can find and read, and throws only for one it can't.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.Words.");
        }
    }

    public enum SaveFormat { Docx, Text }

    public enum LoadFormat { Auto, Mhtml }

    public enum NodeType { StructuredDocumentTag, Shape }

    public enum BreakType { PageBreak, SectionBreakNewPage }

    public enum StyleIdentifier { Normal, Heading1, Heading2, Heading3 }

    public interface IWarningCallback
    {
        void Warning(WarningInfo info);
    }

    /// <summary>
    /// WarningInfo carries nothing in this stub, so a callback can't tell one warning from another.
    /// In Aspose.Words it has a Description, Source and WarningType.
    /// </summary>
    public class WarningInfo
    {
    }

    public static class ConvertUtil
    {
        public static double MillimeterToPoint(double millimeters)
        {
            return millimeters * 72 / 25.4;
        }
    }

    /// <summary>A .docx package held open and editable in memory.</summary>
    public class Document
    {
        internal const double Emu = 12700;
        WordprocessingDocument word;

        /// <summary>An empty document: one section of 612x792 pt with 72 pt margins.</summary>
        public Document()
        {
            word = WordprocessingDocument.Create(new MemoryStream(), WordprocessingDocumentType.Document);
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.SectionProperties(
                new W.PageSize { Width = 12240, Height = 15840 },
                new W.PageMargin { Top = 1440, Right = 1440, Bottom = 1440, Left = 1440, Header = 720, Footer = 720, Gutter = 0 })));
        }

        public Document(string fileName) : this(File.ReadAllBytes(fileName), new LoadOptions()) { }

        public Document(Stream stream) : this(stream, new LoadOptions()) { }

        /// <summary>The stream is read whole from its start.</summary>
        public Document(Stream stream, LoadOptions loadOptions) : this(Streams.ReadAll(stream), loadOptions) { }

        /// <summary>A zip is a .docx; MHTML when asked for or when the content is no markup; else HTML.</summary>
        Document(byte[] data, LoadOptions options) : this()
        {
            string text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // Without HtmlLoadOptions or LoadFormat.Mhtml, input that starts with neither 'PK' nor
            // '<' (RTF or plain text, for example) goes to the MIME reader here, and a binary .doc
            // (its OLE signature) throws NotSupportedException. Aspose.Words reads .doc, RTF and
            // plain text, detecting the format from the content.
            if (data.Length > 1 && data[0] == 'P' && data[1] == 'K')
            {
                var copy = new MemoryStream();
                copy.Write(data, 0, data.Length);
                word.Dispose();
                word = WordprocessingDocument.Open(copy, true);
            }
            else if (data.Length > 3 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
                throw new NotSupportedException("The binary .doc format is not read by this stand-in.");
            else if (options.LoadFormat == LoadFormat.Mhtml || !(options is HtmlLoadOptions) && !text.StartsWith("<"))
                LoadMhtml(data, options);
            else
                new HtmlImport(this, new Dictionary<string, byte[]>(), options).Run((new HtmlDocument().DetectEncodingHtml(text) ?? Encoding.UTF8).GetString(data));
        }

        /// <summary>MHTML: the text/html part (else the text part) with the pictures of its cid: parts.</summary>
        void LoadMhtml(byte[] data, LoadOptions options)
        {
            MimeMessage message = MimeMessage.Load(new MemoryStream(data));
            var images = new Dictionary<string, byte[]>();
            foreach (MimePart part in message.BodyParts.OfType<MimePart>().Where(p => p.ContentId != null))
            {
                var content = new MemoryStream();
                part.Content.DecodeTo(content);
                images["cid:" + part.ContentId] = content.ToArray();
            }
            string html = message.HtmlBody ?? "<p>" + WebUtility.HtmlEncode(message.TextBody ?? "").Replace("\n", "<br>") + "</p>";
            new HtmlImport(this, images, options).Run(html);
        }

        internal MainDocumentPart Main { get { return word.MainDocumentPart; } }

        internal W.Body Body { get { return Main.Document.Body; } }

        IEnumerable<W.Paragraph> Paragraphs { get { return Body.Descendants<W.Paragraph>().Where(p => !p.Ancestors<AlternateContentFallback>().Any()); } }

        /// <summary>The body's own section properties, those of the last section (added when missing).</summary>
        internal W.SectionProperties LastSection
        {
            get { return Body.GetFirstChild<W.SectionProperties>() ?? Body.AppendChild(new W.SectionProperties()); }
        }

        /// <summary>The first child of that type, added in its schema place when missing.</summary>
        internal static T Child<T>(OpenXmlElement parent) where T : OpenXmlElement, new()
        {
            T child = parent.GetFirstChild<T>();
            if (child == null)
            {
                child = new T();
                ((OpenXmlCompositeElement)parent).AddChild(child);
            }
            return child;
        }

        public CustomXmlPartCollection CustomXmlParts
        {
            get { return new CustomXmlPartCollection(Main); }
        }

        public StyleCollection Styles
        {
            get { return new StyleCollection(Main); }
        }

        public CompatibilityOptions CompatibilityOptions
        {
            get { return new CompatibilityOptions(Main); }
        }

        /// <summary>Every content control of the body, headers and footers.</summary>
        IEnumerable<W.SdtElement> Controls
        {
            get
            {
                return new OpenXmlElement[] { Body }.Concat(Main.HeaderParts.Select(h => h.Header))
                    .Concat(Main.FooterParts.Select(f => f.Footer)).SelectMany(r => r.Descendants<W.SdtElement>());
            }
        }

        /// <summary>Every content control or every picture of the body.</summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            // isDeep is ignored here. Pictures come from the body only, while content controls
            // also come from headers and footers. Aspose.Words with isDeep true walks every
            // section, headers and footers included, and with false returns only the document's
            // direct children.
            if (nodeType == NodeType.Shape)
                return new NodeCollection(Body.Descendants<W.Drawing>().Select(d => new Shape(this, d)));
            return new NodeCollection(Controls.Select(s => new StructuredDocumentTag(s)));
        }

        /// <summary>
        /// Before a save, each control bound to a custom XML part shows the text of the node its XPath
        /// selects in the part of its store item id; a missing part or node leaves it as it is.
        /// </summary>
        void UpdateBindings()
        {
            foreach (W.SdtElement sdt in Controls)
            {
                W.DataBinding binding = sdt.SdtProperties?.GetFirstChild<W.DataBinding>();
                DocumentFormat.OpenXml.Packaging.CustomXmlPart part = binding == null ? null : Main.CustomXmlParts.FirstOrDefault(p => string.Equals(
                    p.CustomXmlPropertiesPart?.DataStoreItem?.ItemId?.Value, binding.StoreItemId?.Value, StringComparison.OrdinalIgnoreCase));
                OpenXmlElement content = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                if (part == null || content == null)
                    continue;
                var xml = new XmlDocument();
                xml.Load(new MemoryStream(new Markup.CustomXmlPart(part).Data));
                var prefixes = new XmlNamespaceManager(xml.NameTable);
                foreach (Match mapping in Regex.Matches(binding.PrefixMappings?.Value ?? "", @"xmlns:(\w+)=['""]([^'""]*)['""]"))
                    prefixes.AddNamespace(mapping.Groups[1].Value, mapping.Groups[2].Value);
                XmlNode node = xml.SelectSingleNode(binding.XPath?.Value ?? "", prefixes);
                if (node == null)
                    continue;
                List<W.Text> texts = content.Descendants<W.Text>().ToList();
                if (texts.Count == 0)
                {
                    OpenXmlElement parent = content.Descendants<W.Paragraph>().FirstOrDefault() ?? (content is W.SdtContentBlock ? content.AppendChild(new W.Paragraph()) : content);
                    texts.Add(parent.AppendChild(new W.Run(new W.Text())).GetFirstChild<W.Text>());
                }
                texts[0].Text = node.InnerText;
                texts[0].Space = SpaceProcessingModeValues.Preserve;
                texts.Skip(1).ToList().ForEach(t => t.Remove());
            }
        }

        public bool HasRevisions
        {
            // Only inserted and deleted runs in the body count here. Aspose.Words also counts
            // formatting and move revisions, and those in headers and footers.
            get { return Body.Descendants<W.InsertedRun>().Any() || Body.Descendants<W.DeletedRun>().Any(); }
        }

        /// <summary>Inserted runs are kept (their w:ins unwrapped), deleted runs removed.</summary>
        public void AcceptAllRevisions()
        {
            // Only w:ins and w:del runs in the body are handled here. Formatting and move
            // revisions, and revisions in headers and footers, are left as they are, whereas
            // Aspose.Words accepts them all.
            foreach (W.InsertedRun ins in Body.Descendants<W.InsertedRun>().ToList())
            {
                foreach (OpenXmlElement child in ins.ChildElements.ToList())
                    ins.InsertBeforeSelf(child.CloneNode(true));
                ins.Remove();
            }
            foreach (W.DeletedRun del in Body.Descendants<W.DeletedRun>().ToList())
                del.Remove();
        }

        public int PageCount
        {
            get { return Layout().Count; }
        }

        public void UpdatePageLayout()
        {
            Layout();
        }

        /// <summary>DATE fields get today's date, NUMPAGES fields the page count.</summary>
        public void UpdateFields()
        {
            // Only simple fields (w:fldSimple) in the body are updated here, and only DATE and
            // NUMPAGES. Complex fields, header and footer fields, and the TOC field written by
            // InsertTableOfContents keep their text, whereas Aspose.Words updates these too and
            // builds the table of contents.
            foreach (W.SimpleField field in Body.Descendants<W.SimpleField>().ToList())
            {
                string name = (field.Instruction?.Value ?? "").Trim().Split(' ')[0].ToUpperInvariant();
                string result = name == "DATE" ? DateTime.Now.ToShortDateString() : name == "NUMPAGES" ? PageCount.ToString() : null;
                if (result != null)
                {
                    field.RemoveAllChildren();
                    field.AppendChild(new W.Run(new W.Text(result)));
                }
            }
        }

        /// <summary>Unused styles and lists are kept: the stand-in has nothing to clean up.</summary>
        public void Cleanup()
        {
        }

        /// <summary>By extension: .pdf the plain renderer, .txt the text, .htm/.html plain HTML, else the package.</summary>
        public void Save(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Any extension other than these four, such as .doc, .rtf or .odt, gets the .docx
            // package here, while Aspose.Words picks the save format from the extension. The
            // .htm/.html output is only paragraph text, without the formatting, tables and
            // pictures Aspose.Words writes.
            if (extension == ".pdf")
                Save(fileName, new PdfSaveOptions());
            else if (extension == ".txt")
                Save(fileName, SaveFormat.Text);
            else if (extension == ".htm" || extension == ".html")
                File.WriteAllText(fileName, "<html><head><meta charset=\"utf-8\"></head><body>\r\n" + Texts("<p>{0}</p>\r\n", WebUtility.HtmlEncode) + "</body></html>");
            else
                File.WriteAllBytes(fileName, Package());
        }

        /// <summary>Text: a paragraph a line, CRLF.</summary>
        public void Save(string fileName, SaveFormat saveFormat)
        {
            if (saveFormat != SaveFormat.Text)
                File.WriteAllBytes(fileName, Package());
            else
                File.WriteAllText(fileName, Texts("{0}\r\n", t => t));
        }

        /// <summary>Each paragraph's text, escaped, through the format (pictures left out).</summary>
        string Texts(string format, Func<string, string> escape)
        {
            UpdateBindings();
            return string.Concat(Paragraphs.Select(p => string.Format(format, escape(string.Concat(Items(p).Select(i => i.Text))))));
        }

        /// <summary>The package; the compliance is kept as a setting (the markup stays transitional).</summary>
        public void Save(string fileName, OoxmlSaveOptions saveOptions)
        {
            File.WriteAllBytes(fileName, Package());
        }

        public void Save(string fileName, PdfSaveOptions saveOptions)
        {
            File.WriteAllBytes(fileName, Pdf(saveOptions));
        }

        public void Save(Stream stream, PdfSaveOptions saveOptions)
        {
            byte[] pdf = Pdf(saveOptions);
            stream.Write(pdf, 0, pdf.Length);
        }

        byte[] Package()
        {
            UpdateBindings();
            using (var output = new MemoryStream())
            {
                word.Clone(output).Dispose();
                return output.ToArray();
            }
        }

        /// <summary>The plain renderer's pages, those of the page set only.</summary>
        byte[] Pdf(PdfSaveOptions options)
        {
            PageRange range = options.PageSet.Range;
            return PageRenderer.Write(Layout().Where((page, index) => index >= range.From && index <= range.To));
        }

        /// <summary>Each section laid out on pages of its own size and margins.</summary>
        List<RenderedPage> Layout()
        {
            UpdateBindings();
            var pages = new List<RenderedPage>();
            var items = new List<PageItem>();
            foreach (W.Paragraph paragraph in Paragraphs)
            {
                if (items.Count > 0 && PageBreakBefore(paragraph))
                    items.Add(new PageItem { Break = true });
                items.AddRange(Items(paragraph));
                W.SectionProperties section = paragraph.ParagraphProperties?.SectionProperties;
                if (section != null)
                {
                    pages.AddRange(PageRenderer.Layout(items, new PageSetup(section).Format));
                    items = new List<PageItem>();
                }
            }
            pages.AddRange(PageRenderer.Layout(items, new PageSetup(LastSection).Format));
            return pages;
        }

        /// <summary>w:pageBreakBefore of the paragraph, else of its style (the default one when it names none) and those it is based on.</summary>
        bool PageBreakBefore(W.Paragraph paragraph)
        {
            W.PageBreakBefore found = paragraph.ParagraphProperties?.PageBreakBefore;
            string id = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            IEnumerable<W.Style> styles = Main.StyleDefinitionsPart?.Styles?.Elements<W.Style>() ?? new W.Style[0];
            W.Style style = styles.FirstOrDefault(s => id == null ? s.Default?.Value == true && s.Type?.Value == W.StyleValues.Paragraph : s.StyleId?.Value == id);
            for (; found == null && style != null; style = styles.FirstOrDefault(s => s.StyleId?.Value == style.BasedOn?.Val?.Value))
                found = style.StyleParagraphProperties?.PageBreakBefore;
            return found != null && (found.Val == null || found.Val.Value);
        }

        /// <summary>A paragraph's text (deleted text left out), cut by its page breaks, and its pictures.</summary>
        IEnumerable<PageItem> Items(W.Paragraph paragraph)
        {
            var text = new StringBuilder();
            foreach (OpenXmlElement element in paragraph.Descendants().Where(e => e.Ancestors<W.Paragraph>().First() == paragraph))
            {
                var br = element as W.Break;
                Shape shape = element is W.Drawing ? new Shape(this, (W.Drawing)element) : null;
                if (element is W.Text)
                    text.Append(element.InnerText);
                else if (element is W.TabChar)
                    text.Append('\t');
                else if (br != null && br.Type?.Value != W.BreakValues.Page)
                    text.Append('\n');
                else if (br != null || shape != null && shape.HasImage)
                {
                    if (text.Length > 0)
                        yield return new PageItem { Text = text.ToString() };
                    text.Clear();
                    yield return br != null ? new PageItem { Break = true }
                        : new PageItem { Image = shape.ImageData.Bytes, Width = shape.Width, Height = shape.Height };
                }
            }
            yield return new PageItem { Text = text.ToString() };
        }

        /// <summary>An inline picture of the image (stored as PNG), sized in points, else by its pixels.</summary>
        internal W.Drawing NewPicture(byte[] image, double width, double height)
        {
            ImagePart part = Main.AddImagePart(ImagePartType.Png);
            using (var bitmap = new Bitmap(new MemoryStream(image)))
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                png.Position = 0;
                part.FeedData(png);
                var size = new ImageSize(bitmap);
                width = width > 0 ? width : height > 0 ? size.WidthPoints * height / size.HeightPoints : size.WidthPoints;
                height = height > 0 ? height : size.HeightPoints * width / size.WidthPoints;
            }
            uint id = (uint)Body.Descendants<W.Drawing>().Count() + 1;
            long cx = (long)(width * Emu), cy = (long)(height * Emu);
            var picture = new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "image" + id }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = Main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                    new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }));
            return new W.Drawing(new DW.Inline(new DW.Extent { Cx = cx, Cy = cy }, new DW.DocProperties { Id = id, Name = "Picture " + id },
                new A.Graphic(new A.GraphicData(picture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
        }
    }

    /// <summary>
    /// HTML import: p, div, br, li, tr, h1-h6 and table start a paragraph; head, style and script are
    /// skipped; an img with a cid: or data: source becomes an inline picture. An external one is asked
    /// of the ResourceLoadingCallback, and read only from a local file (never fetched): one that can't
    /// be read is left out with a warning.
    /// </summary>
    class HtmlImport
    {
        /// <summary>
        /// Tables, lists and headings become plain paragraphs here, with no style or character
        /// formatting, and table cells are joined by spaces. Aspose.Words' HTML import builds real
        /// tables, lists, heading styles and formatting.
        /// </summary>
        static readonly string[] Blocks = { "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "table" };
        readonly Document doc;
        readonly Dictionary<string, byte[]> images;
        readonly LoadOptions options;
        readonly StringBuilder text = new StringBuilder();
        W.Paragraph paragraph = new W.Paragraph();

        public HtmlImport(Document doc, Dictionary<string, byte[]> images, LoadOptions options)
        {
            this.doc = doc;
            this.images = images;
            this.options = options;
        }

        public void Run(string html)
        {
            var page = new HtmlAgilityPack.HtmlDocument();
            page.LoadHtml(html);
            Walk(page.DocumentNode);
            EndParagraph();
        }

        void Walk(HtmlNode node)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Text)
                    text.Append(HtmlEntity.DeEntitize(child.InnerText));
                if (child.NodeType != HtmlNodeType.Element || child.Name == "head" || child.Name == "style" || child.Name == "script")
                    continue;
                bool block = Blocks.Contains(child.Name);
                if (block)
                    EndParagraph();
                if (child.Name == "td" || child.Name == "th")
                    text.Append(' ');
                if (child.Name == "img")
                    Image(child);
                Walk(child);
                if (block)
                    EndParagraph();
            }
        }

        void Image(HtmlNode img)
        {
            string src = img.GetAttributeValue("src", "");
            byte[] data;
            if (src.StartsWith("data:"))
                data = System.Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1));
            else if (!images.TryGetValue(src, out data))
            {
                if (options.ResourceLoadingCallback?.ResourceLoading(new ResourceLoadingArgs()) == ResourceLoadingAction.Skip)
                    return;
                string file = src.StartsWith("file:") ? new Uri(src).LocalPath : src;
                if (!File.Exists(file))
                {
                    options.WarningCallback?.Warning(new WarningInfo());
                    return;
                }
                data = File.ReadAllBytes(file);
            }
            EndText();
            // width and height are CSS pixels, 0.75 pt each.
            W.Drawing drawing = doc.NewPicture(data, img.GetAttributeValue("width", 0) * 0.75, img.GetAttributeValue("height", 0) * 0.75);
            paragraph.AppendChild(new W.Run(drawing));
        }

        void EndText()
        {
            string run = Regex.Replace(text.ToString(), @"\s+", " ");
            if (!paragraph.HasChildren)
                run = run.TrimStart();
            if (run.Trim() != "")
                paragraph.AppendChild(new W.Run(new W.Text(run) { Space = SpaceProcessingModeValues.Preserve }));
            text.Clear();
        }

        void EndParagraph()
        {
            EndText();
            W.Text last = paragraph.Descendants<W.Text>().LastOrDefault();
            if (last != null)
                last.Text = last.Text.TrimEnd();
            if (paragraph.HasChildren)
                doc.Body.InsertBefore(paragraph, doc.LastSection);
            paragraph = new W.Paragraph();
        }
    }

    /// <summary>A content control or a picture.</summary>
    public abstract class Node
    {
    }

    public class NodeCollection : IEnumerable
    {
        readonly List<Node> nodes;

        internal NodeCollection(IEnumerable<Node> nodes)
        {
            this.nodes = nodes.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return nodes.GetEnumerator();
        }
    }

    public class Paragraph
    {
        readonly W.Paragraph paragraph;

        internal Paragraph(W.Paragraph paragraph)
        {
            this.paragraph = paragraph;
        }

        /// <summary>The section whose w:sectPr governs the paragraph: the next one at body level.</summary>
        public Section ParentSection
        {
            get
            {
                OpenXmlElement top = paragraph;
                while (!(top.Parent is W.Body))
                    top = top.Parent;
                W.SectionProperties properties = new[] { top }.Concat(top.ElementsAfter())
                    .Select(e => e as W.SectionProperties ?? (e as W.Paragraph)?.ParagraphProperties?.SectionProperties)
                    .FirstOrDefault(s => s != null);
                return new Section(properties ?? top.Parent.AppendChild(new W.SectionProperties()));
            }
        }
    }

    public class Section
    {
        internal Section(W.SectionProperties properties)
        {
            PageSetup = new PageSetup(properties);
        }

        public PageSetup PageSetup { get; }
    }

    /// <summary>Page size and margins in points, read from and written to w:pgSz and w:pgMar (twips).</summary>
    public class PageSetup
    {
        readonly W.SectionProperties section;

        internal PageSetup(W.SectionProperties section)
        {
            this.section = section;
        }

        W.PageSize Size { get { return section.GetFirstChild<W.PageSize>() ?? new W.PageSize(); } }

        W.PageMargin Margin { get { return section.GetFirstChild<W.PageMargin>() ?? new W.PageMargin(); } }

        W.PageMargin NewMargin { get { return Document.Child<W.PageMargin>(section); } }

        public double PageWidth { get { return (Size.Width?.Value ?? 12240) / 20.0; } }

        public double PageHeight { get { return (Size.Height?.Value ?? 15840) / 20.0; } }

        public double LeftMargin
        {
            get { return (Margin.Left?.Value ?? 1440) / 20.0; }
            set { NewMargin.Left = (uint)Math.Round(value * 20); }
        }

        public double RightMargin
        {
            get { return (Margin.Right?.Value ?? 1440) / 20.0; }
            set { NewMargin.Right = (uint)Math.Round(value * 20); }
        }

        public double TopMargin
        {
            get { return (Margin.Top?.Value ?? 1440) / 20.0; }
            set { NewMargin.Top = (int)Math.Round(value * 20); }
        }

        public double BottomMargin
        {
            get { return (Margin.Bottom?.Value ?? 1440) / 20.0; }
            set { NewMargin.Bottom = (int)Math.Round(value * 20); }
        }

        internal PageFormat Format
        {
            get { return new PageFormat { Width = PageWidth, Height = PageHeight, Left = LeftMargin, Right = RightMargin, Top = TopMargin, Bottom = BottomMargin }; }
        }
    }

    /// <summary>Appends to the end of the body.</summary>
    public class DocumentBuilder
    {
        readonly Document doc;
        W.Paragraph paragraph;

        public DocumentBuilder(Document doc)
        {
            this.doc = doc;
            paragraph = doc.Body.Elements<W.Paragraph>().LastOrDefault() ?? doc.Body.InsertBefore(new W.Paragraph(), doc.LastSection);
        }

        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();

        public PageSetup PageSetup
        {
            get { return new PageSetup(doc.LastSection); }
        }

        public void Write(string text)
        {
            Append(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        }

        public void Writeln(string text)
        {
            Write(text);
            Writeln();
        }

        public void Writeln()
        {
            paragraph = paragraph.InsertAfterSelf(new W.Paragraph());
        }

        /// <summary>A page break run, or a new-page section break ending the current paragraph.</summary>
        public void InsertBreak(BreakType breakType)
        {
            if (breakType == BreakType.PageBreak)
                Append(new W.Run(new W.Break { Type = W.BreakValues.Page }));
            else
            {
                Document.Child<W.ParagraphProperties>(paragraph).AddChild(doc.LastSection.CloneNode(true));
                Writeln();
            }
        }

        /// <summary>A simple field holding its instruction.</summary>
        public void InsertField(string fieldCode)
        {
            Append(new W.SimpleField { Instruction = fieldCode });
        }

        public void InsertTableOfContents(string switches)
        {
            InsertField("TOC " + switches);
        }

        void Append(OpenXmlElement element)
        {
            // Only the style id is written here; no style definition is added to the styles part.
            // Aspose.Words adds the built-in style to the document when it is first used.
            if (ParagraphFormat.StyleIdentifier != StyleIdentifier.Normal)
                Document.Child<W.ParagraphStyleId>(Document.Child<W.ParagraphProperties>(paragraph)).Val = ParagraphFormat.StyleIdentifier.ToString();
            paragraph.AppendChild(element);
        }
    }

    public class ParagraphFormat
    {
        public StyleIdentifier StyleIdentifier { get; set; }
    }

    public class StyleCollection
    {
        readonly MainDocumentPart main;

        internal StyleCollection(MainDocumentPart main)
        {
            this.main = main;
        }

        public Font DefaultFont
        {
            get { return new Font(main); }
        }
    }

    public class Font
    {
        readonly MainDocumentPart main;

        internal Font(MainDocumentPart main)
        {
            this.main = main;
        }

        /// <summary>w:lang of the document defaults, the culture name of the LCID.</summary>
        public int LocaleId
        {
            set
            {
                StyleDefinitionsPart part = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
                if (part.Styles == null)
                    part.Styles = new W.Styles();
                W.RunPropertiesBaseStyle properties = Document.Child<W.RunPropertiesBaseStyle>(
                    Document.Child<W.RunPropertiesDefault>(Document.Child<W.DocDefaults>(part.Styles)));
                Document.Child<W.Languages>(properties).Val = new CultureInfo(value).Name;
            }
        }
    }
}

namespace Aspose.Words.Settings
{
    public enum MsWordVersion { Word2013 }

    public class CompatibilityOptions
    {
        readonly MainDocumentPart main;

        internal CompatibilityOptions(MainDocumentPart main)
        {
            this.main = main;
        }

        /// <summary>Word 2013: the compatibilityMode setting 15.</summary>
        public void OptimizeFor(MsWordVersion version)
        {
            // Only the compatibilityMode setting is written here. Aspose.Words also sets the other
            // compatibility options to match the chosen Word version.
            DocumentSettingsPart part = main.DocumentSettingsPart ?? main.AddNewPart<DocumentSettingsPart>();
            if (part.Settings == null)
                part.Settings = new W.Settings();
            W.Compatibility compatibility = Document.Child<W.Compatibility>(part.Settings);
            W.CompatibilitySetting mode = compatibility.Elements<W.CompatibilitySetting>().FirstOrDefault(s => s.Name?.Value == W.CompatSettingNameValues.CompatibilityMode)
                ?? compatibility.AppendChild(new W.CompatibilitySetting { Name = W.CompatSettingNameValues.CompatibilityMode, Uri = "http://schemas.microsoft.com/office/word" });
            mode.Val = "15";
        }
    }
}

namespace Aspose.Words.Markup
{
    /// <summary>A custom XML part of the main document part.</summary>
    public class CustomXmlPart
    {
        readonly DocumentFormat.OpenXml.Packaging.CustomXmlPart part;

        internal CustomXmlPart(DocumentFormat.OpenXml.Packaging.CustomXmlPart part)
        {
            this.part = part;
        }

        public byte[] Data
        {
            get
            {
                using (Stream stream = part.GetStream())
                    return Streams.ReadAll(stream);
            }
            set
            {
                part.FeedData(new MemoryStream(value));
            }
        }
    }

    public class CustomXmlPartCollection : IEnumerable
    {
        readonly MainDocumentPart main;

        internal CustomXmlPartCollection(MainDocumentPart main)
        {
            this.main = main;
        }

        List<DocumentFormat.OpenXml.Packaging.CustomXmlPart> Parts
        {
            get { return main.CustomXmlParts.ToList(); }
        }

        public int Count
        {
            get { return Parts.Count; }
        }

        public CustomXmlPart this[int index]
        {
            get { return new CustomXmlPart(Parts[index]); }
        }

        public void RemoveAt(int index)
        {
            main.DeletePart(Parts[index]);
        }

        /// <summary>A new part holding the XML, its properties part holding the item id.</summary>
        public void Add(string id, string xml)
        {
            DocumentFormat.OpenXml.Packaging.CustomXmlPart part = main.AddCustomXmlPart(CustomXmlPartType.CustomXml);
            new CustomXmlPart(part).Data = Encoding.UTF8.GetBytes(xml);
            part.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem =
                new DocumentFormat.OpenXml.CustomXmlDataProperties.DataStoreItem(new DocumentFormat.OpenXml.CustomXmlDataProperties.SchemaReferences()) { ItemId = id.ToUpperInvariant() };
        }

        public IEnumerator GetEnumerator()
        {
            return Parts.Select(p => new CustomXmlPart(p)).GetEnumerator();
        }
    }

    /// <summary>A w:sdt: its tag and its lock.</summary>
    public class StructuredDocumentTag : Node
    {
        readonly W.SdtProperties properties;
        bool lockContents, lockControl;

        internal StructuredDocumentTag(W.SdtElement sdt)
        {
            properties = Document.Child<W.SdtProperties>(sdt);
            W.LockingValues? value = properties.GetFirstChild<W.Lock>()?.Val?.Value;
            lockContents = value == W.LockingValues.ContentLocked || value == W.LockingValues.SdtContentLocked;
            lockControl = value == W.LockingValues.SdtLocked || value == W.LockingValues.SdtContentLocked;
        }

        public string Tag
        {
            get { return properties.GetFirstChild<W.Tag>()?.Val?.Value ?? ""; }
        }

        public bool LockContents
        {
            get { return lockContents; }
            set { lockContents = value; WriteLock(); }
        }

        public bool LockContentControl
        {
            get { return lockControl; }
            set { lockControl = value; WriteLock(); }
        }

        void WriteLock()
        {
            // Not Document.Child: w:sdtPr's schema is a choice, where AddChild drops the other children.
            (properties.GetFirstChild<W.Lock>() ?? properties.AppendChild(new W.Lock())).Val = lockContents && lockControl ? W.LockingValues.SdtContentLocked
                : lockContents ? W.LockingValues.ContentLocked : lockControl ? W.LockingValues.SdtLocked : W.LockingValues.Unlocked;
        }
    }
}

namespace Aspose.Words.Drawing
{
    /// <summary>A picture (w:drawing): its size in points from wp:extent.</summary>
    public class Shape : Node
    {
        readonly Document doc;
        readonly W.Drawing drawing;

        internal Shape(Document doc, W.Drawing drawing)
        {
            this.doc = doc;
            this.drawing = drawing;
        }

        public bool IsInline
        {
            get { return drawing.Inline != null; }
        }

        /// <summary>When set, setting one side makes the other follow.</summary>
        public bool AspectRatioLocked { get; set; }

        DW.Extent Extent
        {
            get { return drawing.Descendants<DW.Extent>().First(); }
        }

        public double Width
        {
            get { return Extent.Cx / Document.Emu; }
            set { Resize(value, AspectRatioLocked ? Height * value / Width : Height); }
        }

        public double Height
        {
            get { return Extent.Cy / Document.Emu; }
            set { Resize(AspectRatioLocked ? Width * value / Height : Width, value); }
        }

        void Resize(double width, double height)
        {
            long cx = (long)(width * Document.Emu), cy = (long)(height * Document.Emu);
            Extent.Cx = cx;
            Extent.Cy = cy;
            foreach (A.Extents extents in drawing.Descendants<A.Extents>())
            {
                extents.Cx = cx;
                extents.Cy = cy;
            }
        }

        ImagePart Image
        {
            get
            {
                OpenXmlPart part = null;
                string id = drawing.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
                if (id != null)
                    doc.Main.TryGetPartById(id, out part);
                return part as ImagePart;
            }
        }

        public bool HasImage
        {
            get { return Image != null; }
        }

        public ImageData ImageData
        {
            get { return new ImageData(Image); }
        }

        public Paragraph ParentParagraph
        {
            get { return new Paragraph(drawing.Ancestors<W.Paragraph>().First()); }
        }
    }

    public class ImageData
    {
        readonly ImagePart part;

        internal ImageData(ImagePart part)
        {
            this.part = part;
        }

        internal byte[] Bytes
        {
            get
            {
                using (Stream stream = part.GetStream())
                    return Streams.ReadAll(stream);
            }
        }

        public ImageSize ImageSize
        {
            get
            {
                using (var bitmap = new Bitmap(new MemoryStream(Bytes)))
                    return new ImageSize(bitmap);
            }
        }
    }

    /// <summary>An image's size in points, from its pixels and resolution.</summary>
    public class ImageSize
    {
        internal ImageSize(Bitmap bitmap)
        {
            WidthPoints = bitmap.Width * 72.0 / bitmap.HorizontalResolution;
            HeightPoints = bitmap.Height * 72.0 / bitmap.VerticalResolution;
        }

        public double WidthPoints { get; }

        public double HeightPoints { get; }
    }
}

namespace Aspose.Words.Fonts
{
    public abstract class FontSourceBase
    {
    }

    public class FolderFontSource : FontSourceBase
    {
        public FolderFontSource(string folderPath, bool scanSubfolders)
        {
            FolderPath = folderPath;
            ScanSubfolders = scanSubfolders;
        }

        internal string FolderPath { get; }

        internal bool ScanSubfolders { get; }
    }

    /// <summary>Font sources and substitutes are kept; the plain renderer draws its one font whatever they say.</summary>
    public class FontSettings
    {
        FontSourceBase[] sources = new FontSourceBase[0];

        public FontSourceBase[] GetFontsSources()
        {
            return sources;
        }

        public void SetFontsSources(FontSourceBase[] sources)
        {
            this.sources = sources;
        }

        public FontSubstitutionSettings SubstitutionSettings { get; } = new FontSubstitutionSettings();
    }

    public class FontSubstitutionSettings
    {
        public TableSubstitutionRule TableSubstitution { get; } = new TableSubstitutionRule();
    }

    public class TableSubstitutionRule
    {
        internal Dictionary<string, List<string>> Substitutes = new Dictionary<string, List<string>>();

        public void AddSubstitutes(string originalFontName, params string[] substituteFontNames)
        {
            if (!Substitutes.ContainsKey(originalFontName))
                Substitutes[originalFontName] = new List<string>();
            Substitutes[originalFontName].AddRange(substituteFontNames);
        }
    }
}

namespace Aspose.Words.Loading
{
    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; }

        public Fonts.FontSettings FontSettings { get; set; }

        public IWarningCallback WarningCallback { get; set; }

        public IResourceLoadingCallback ResourceLoadingCallback { get; set; }
    }

    /// <summary>HTML input; external resources are never fetched, so the timeout is only kept.</summary>
    public class HtmlLoadOptions : LoadOptions
    {
        public int WebRequestTimeout { get; set; }
    }

    public enum ResourceLoadingAction { Default, Skip }

    public enum ResourceType { Image }

    /// <summary>The HTML import asks only about external images.</summary>
    public class ResourceLoadingArgs
    {
        /// <summary>
        /// Only the resource type is given here, so a callback can't tell which image is asked for.
        /// Aspose.Words' args also carry the resource's URI (OriginalUri and Uri).
        /// </summary>
        public ResourceType ResourceType
        {
            get { return ResourceType.Image; }
        }
    }

    public interface IResourceLoadingCallback
    {
        ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args);
    }
}

namespace Aspose.Words.Saving
{
    /// <summary>The 0-based pages from and to, both included (int.MaxValue: to the end).</summary>
    public class PageRange
    {
        public PageRange(int from, int to)
        {
            From = from;
            To = to;
        }

        internal int From { get; }

        internal int To { get; }
    }

    public class PageSet
    {
        public PageSet(PageRange range)
        {
            Range = range;
        }

        internal PageRange Range { get; }
    }

    public enum PdfImageCompression { Jpeg }

    public enum PdfTextCompression { Flate }

    public enum OoxmlCompliance { Iso29500_2008_Strict }

    public class FixedPageSaveOptions
    {
        public PageSet PageSet { get; set; } = new PageSet(new PageRange(0, int.MaxValue));
    }

    /// <summary>The plain renderer; compression and quality are kept as settings.</summary>
    public class PdfSaveOptions : FixedPageSaveOptions
    {
        public PdfImageCompression ImageCompression { get; set; }

        public int JpegQuality { get; set; }

        public PdfTextCompression TextCompression { get; set; }
    }

    public class OoxmlSaveOptions
    {
        public OoxmlCompliance Compliance { get; set; }

        public SaveFormat SaveFormat { get; set; }
    }
}

namespace Aspose.Words.Layout
{
    class Namespace
    {
    }
}

namespace Aspose.Words.Tables
{
    class Namespace
    {
    }
}

namespace Aspose.Words.Lists
{
    class Namespace
    {
    }
}

namespace Aspose.Words.Rendering
{
    class Namespace
    {
    }
}
