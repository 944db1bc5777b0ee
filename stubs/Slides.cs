// Stand-in for Aspose.Slides (not served here): the members src/ calls. DocumentFormat.OpenXml reads the
// .pptx (the texts of each slide, its layout, master and notes; the slide size); a PDF is a page a slide
// through the plain renderer (PageRenderer.cs). Font folders and substitution rules are accepted and kept;
// the renderer draws its one font whatever they say.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.Slides.");
        }
    }

    public enum TextExtractionArrangingMode { Arranged }

    public interface ISlideText
    {
        string Text { get; }
        string LayoutText { get; }
        string MasterText { get; }
        string NotesText { get; }
    }

    public interface IPresentationText
    {
        ISlideText[] SlidesText { get; }
    }

    public class PresentationFactory
    {
        /// <summary>Arranged: shapes by position, top then left; a shape without its own offset keeps its place.</summary>
        public IPresentationText GetPresentationText(Stream stream, TextExtractionArrangingMode mode)
        {
            return new PresentationText { SlidesText = new Presentation(stream).Slides.Texts.ToArray() };
        }

        class PresentationText : IPresentationText
        {
            public ISlideText[] SlidesText { get; set; }
        }
    }

    /// <summary>One slide as read: each part one line, paragraphs and shapes joined by a space.</summary>
    internal class SlideText : ISlideText
    {
        public string Text { get; set; } = "";
        public string LayoutText { get; set; } = "";
        public string MasterText { get; set; } = "";
        public string NotesText { get; set; } = "";
        /// <summary>The slide's paragraphs, arranged, for the renderer.</summary>
        public List<string> Paragraphs = new List<string>();
    }

    public class SlideCollection
    {
        internal List<SlideText> Texts;

        internal SlideCollection(List<SlideText> texts)
        {
            Texts = texts;
        }

        public int Count
        {
            get { return Texts.Count; }
        }

        public void RemoveAt(int index)
        {
            Texts.RemoveAt(index);
        }
    }

    public class Presentation : IDisposable
    {
        const double Emu = 12700;
        readonly PageFormat format = new PageFormat { Width = 720, Height = 540 };

        public SlideCollection Slides { get; }
        public FontsManager FontsManager { get; } = new FontsManager();

        /// <summary>One empty 720x540 slide.</summary>
        public Presentation()
        {
            Slides = new SlideCollection(new List<SlideText> { new SlideText() });
        }

        /// <summary>Reads the .pptx whole from the stream's start.</summary>
        public Presentation(Stream stream)
        {
            using (PresentationDocument pptx = PresentationDocument.Open(new MemoryStream(Streams.ReadAll(stream)), false))
            {
                PresentationPart main = pptx.PresentationPart;
                P.SlideSize size = main.Presentation.SlideSize;
                if (size != null)
                {
                    format.Width = size.Cx / Emu;
                    format.Height = size.Cy / Emu;
                }
                var texts = new List<SlideText>();
                foreach (P.SlideId id in main.Presentation.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>())
                {
                    var slide = (SlidePart)main.GetPartById(id.RelationshipId);
                    SlideLayoutPart layout = slide.SlideLayoutPart;
                    var text = new SlideText { Paragraphs = Paragraphs(slide, s => true) };
                    text.Text = string.Join(" ", text.Paragraphs);
                    text.LayoutText = string.Join(" ", Paragraphs(layout, s => Placeholder(s) == null));
                    text.MasterText = string.Join(" ", Paragraphs(layout?.SlideMasterPart, s => Placeholder(s) == null));
                    text.NotesText = string.Join(" ", Paragraphs(slide.NotesSlidePart, s => Placeholder(s)?.Type?.Value == P.PlaceholderValues.Body));
                    texts.Add(text);
                }
                Slides = new SlideCollection(texts);
            }
        }

        /// <summary>Nothing is held open: the .pptx was read whole when loaded.</summary>
        public void Dispose() { }

        static P.PlaceholderShape Placeholder(P.Shape shape)
        {
            return shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
        }

        /// <summary>The non-empty paragraph texts of the part's shapes that pass the filter, shapes arranged.</summary>
        static List<string> Paragraphs(OpenXmlPart part, Func<P.Shape, bool> take)
        {
            P.ShapeTree tree = part?.RootElement?.GetFirstChild<P.CommonSlideData>()?.ShapeTree;
            if (tree == null)
                return new List<string>();
            List<P.Shape> shapes = tree.Descendants<P.Shape>().Where(s => s.TextBody != null && take(s)).ToList();
            // The shapes with their own offset are sorted, top then left, into the places they held.
            Func<P.Shape, A.Offset> offset = s => s.ShapeProperties?.Transform2D?.Offset;
            List<int> places = Enumerable.Range(0, shapes.Count).Where(i => offset(shapes[i]) != null).ToList();
            List<P.Shape> sorted = places.Select(i => shapes[i]).OrderBy(s => offset(s).Y.Value).ThenBy(s => offset(s).X.Value).ToList();
            for (int i = 0; i < places.Count; i++)
                shapes[places[i]] = sorted[i];
            return shapes.SelectMany(s => s.TextBody.Elements<A.Paragraph>())
                .Select(p => string.Concat(p.Descendants().Select(e => e is A.Text ? ((A.Text)e).Text : e is A.Break ? " " : "")))
                .Where(t => t.Length > 0).ToList();
        }

        public void Save(string fname, Export.SaveFormat format, Export.PdfOptions options)
        {
            File.WriteAllBytes(fname, Pdf());
        }

        public void Save(Stream stream, Export.SaveFormat format)
        {
            byte[] pdf = Pdf();
            stream.Write(pdf, 0, pdf.Length);
        }

        /// <summary>A page a slide at the slide size: the slide's paragraphs, as many as its page holds.</summary>
        byte[] Pdf()
        {
            return PageRenderer.Write(Slides.Texts.Select(s => PageRenderer.Layout(s.Paragraphs.Select(t => new PageItem { Text = t }), format)[0]));
        }
    }

    /// <summary>Font folders, kept for the renderer (which draws its one font).</summary>
    public static class FontsLoader
    {
        internal static readonly List<string> Folders = new List<string>();

        public static void LoadExternalFonts(string[] folders)
        {
            Folders.AddRange(folders);
        }
    }

    public class FontsManager
    {
        public IFontSubstRuleCollection FontSubstRuleList { get; set; }
    }

    public interface IFontData
    {
    }

    public class FontData : IFontData
    {
        internal string Name;

        public FontData(string fontName)
        {
            Name = fontName;
        }
    }

    public enum FontSubstCondition { WhenInaccessible }

    public interface IFontSubstRule
    {
    }

    /// <summary>A substitution rule, kept as a setting.</summary>
    public class FontSubstRule : IFontSubstRule
    {
        internal IFontData Source, Destination;
        internal FontSubstCondition Condition;

        public FontSubstRule(IFontData sourceFont, IFontData destFont, FontSubstCondition replaceFontCondition)
        {
            Source = sourceFont;
            Destination = destFont;
            Condition = replaceFontCondition;
        }
    }

    public interface IFontSubstRuleCollection
    {
        void Add(IFontSubstRule rule);
    }

    public class FontSubstRuleCollection : IFontSubstRuleCollection
    {
        internal readonly List<IFontSubstRule> Rules = new List<IFontSubstRule>();

        public void Add(IFontSubstRule rule)
        {
            Rules.Add(rule);
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Pdf }

    /// <summary>PDF options: JpegQuality is kept as a setting (the plain renderer draws no pictures).</summary>
    public class PdfOptions
    {
        public int JpegQuality { get; set; }
    }
}
