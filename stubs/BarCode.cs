// Stand-in for Aspose.BarCode (not served here): the members src/ calls, reading with ZXing.Net.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;

namespace Aspose.BarCode
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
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
            Result[] results = reader.DecodeMultiple(bitmap) ?? new Result[0];
            if (type.Formats.Length == 0 || type.Formats.Contains(BarcodeFormat.DATA_MATRIX))
            {
                // ZXing's DataMatrix detector looks out from the image's centre only, so parts of the page
                // centred on a grid of points are decoded too.
                reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.DATA_MATRIX };
                var page = new BitmapLuminanceSource(bitmap);
                for (int i = 1; i < 8; i++)
                    for (int j = 1; j < 8; j++)
                    {
                        int x = bitmap.Width * i / 8, y = bitmap.Height * j / 8;
                        int w = Math.Min(x, bitmap.Width - x), h = Math.Min(y, bitmap.Height - y);
                        Result part = reader.Decode(page.crop(x - w, y - h, 2 * w, 2 * h));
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
    }
}
