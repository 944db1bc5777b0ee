// Stand-in for Aspose.BarCode (not served here): the members src/ calls, reading with ZXing.Net.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;
using ZXing.Common;

namespace Aspose.BarCode
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            // Every licence name throws in this stub, whereas Aspose's SetLicense applies a
            // licence file it can find and read.
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.BarCode.");
        }
    }
}

namespace Aspose.BarCode.BarCodeRecognition
{
    public class BaseDecodeType
    {
        internal readonly BarcodeFormat[] Formats;
        internal readonly bool IsCode32;

        internal BaseDecodeType(bool isCode32, params BarcodeFormat[] formats)
        {
            Formats = formats;
            IsCode32 = isCode32;
        }
    }

    public static class DecodeType
    {
        public static readonly BaseDecodeType AllSupportedTypes = new BaseDecodeType(false);
        public static readonly BaseDecodeType QR = new BaseDecodeType(false, BarcodeFormat.QR_CODE);
        public static readonly BaseDecodeType Code39 = new BaseDecodeType(false, BarcodeFormat.CODE_39);
        public static readonly BaseDecodeType Code93 = new BaseDecodeType(false, BarcodeFormat.CODE_93);
        public static readonly BaseDecodeType Code128 = new BaseDecodeType(false, BarcodeFormat.CODE_128);
        public static readonly BaseDecodeType Code32 = new BaseDecodeType(true, BarcodeFormat.CODE_39);
        public static readonly BaseDecodeType DataMatrix = new BaseDecodeType(false, BarcodeFormat.DATA_MATRIX);
    }

    public class QualitySettings
    {
        internal bool TryHarder;

        public static QualitySettings HighQuality
        {
            get { return new QualitySettings { TryHarder = true }; }
        }
    }

    public class BarCodeResult
    {
        public string CodeText { get; internal set; }
    }

    public class BarCodeReader
    {
        const string Code32Digits = "0123456789BCDFGHJKLMNPQRSTUVWXYZ";
        readonly Bitmap bitmap;
        readonly BaseDecodeType type;

        public QualitySettings QualitySettings { get; set; }

        public BarCodeReader(Bitmap bitmap, BaseDecodeType type)
        {
            this.bitmap = bitmap;
            this.type = type;
            QualitySettings = new QualitySettings();
        }

        /// <summary>Every symbol of the reader's type on the bitmap.</summary>
        public BarCodeResult[] ReadBarCodes()
        {
            var reader = new BarcodeReader { AutoRotate = true };
            reader.Options.TryHarder = QualitySettings.TryHarder;
            if (type.Formats.Length > 0)
                reader.Options.PossibleFormats = type.Formats.ToList();
            var page = new BitmapLuminanceSource(bitmap);
            Result[] results = reader.DecodeMultiple(page) ?? new Result[0];
            if (type.Formats.Length == 0 || type.Formats.Contains(BarcodeFormat.DATA_MATRIX))
            {
                // ZXing's DataMatrix detector reads a part of the page only when the part's centre lies
                // inside the symbol. A symbol's L-shaped edge is one run of dark pixels as wide and as high
                // as the symbol, so the part around each such run, with a margin, is decoded too.
                reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.DATA_MATRIX };
                foreach (Rectangle run in DarkRuns(new HybridBinarizer(page).BlackMatrix, 16))
                {
                    int margin = Math.Max(run.Width, run.Height) / 8 + 4;
                    Rectangle area = Rectangle.Intersect(Rectangle.Inflate(run, margin, margin), new Rectangle(Point.Empty, bitmap.Size));
                    Result part = reader.Decode(page.crop(area.X, area.Y, area.Width, area.Height));
                    // A part decoded in this pass is dropped when its text equals any result
                    // already found, so two symbols with the same text give one result here,
                    // whereas Aspose reports each symbol it reads.
                    if (part != null && results.All(r => r.Text != part.Text))
                        results = results.Concat(new[] { part }).ToArray();
                }
            }
            var found = new List<BarCodeResult>();
            foreach (Result result in results)
            {
                string text = result.Text;
                if (type.IsCode32)
                {
                    // Code 32: six Code 39 symbols holding a base-32 number, given as nine digits.
                    if (text.Length != 6 || text.Any(c => Code32Digits.IndexOf(c) < 0))
                        continue;
                    long value = text.Aggregate(0L, (v, c) => v * 32 + Code32Digits.IndexOf(c));
                    text = value.ToString("D9");
                }
                found.Add(new BarCodeResult { CodeText = text });
            }
            return found.ToArray();
        }

        /// <summary>The boxes of the connected runs of dark pixels at least min pixels wide and high, left to right.</summary>
        static IEnumerable<Rectangle> DarkRuns(BitMatrix dark, int min)
        {
            int width = dark.Width, height = dark.Height;
            var seen = new bool[width, height];
            var todo = new Stack<Point>();
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    if (seen[x, y] || !dark[x, y])
                        continue;
                    int left = x, right = x, top = y, bottom = y;
                    seen[x, y] = true;
                    todo.Push(new Point(x, y));
                    while (todo.Count > 0)
                    {
                        Point p = todo.Pop();
                        left = Math.Min(left, p.X);
                        right = Math.Max(right, p.X);
                        top = Math.Min(top, p.Y);
                        bottom = Math.Max(bottom, p.Y);
                        for (int nx = Math.Max(p.X - 1, 0); nx <= Math.Min(p.X + 1, width - 1); nx++)
                            for (int ny = Math.Max(p.Y - 1, 0); ny <= Math.Min(p.Y + 1, height - 1); ny++)
                                if (!seen[nx, ny] && dark[nx, ny])
                                {
                                    seen[nx, ny] = true;
                                    todo.Push(new Point(nx, ny));
                                }
                    }
                    if (right - left + 1 >= min && bottom - top + 1 >= min)
                        yield return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                }
        }
    }
}
