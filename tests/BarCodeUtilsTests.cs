/*
 * Tests the TIFF barcode reader by drawing symbols with ZXing onto white bitmaps, saving them as
 * 8-bit greyscale pages of a multi-page TIFF with LibTiff, and reading them back through a wrapper
 * that passes code type, text and error message by reference. The tests expect all hits joined
 * with CRLF, an all-types read to list later pages first, return code 0 even when nothing is
 * found, and 1 for a missing file.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Xunit;
using ZXing;

namespace TelleTec.Tests
{
    public class BarCodeUtilsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into its own fresh
        /// temporary folder and file names can repeat across tests.
        /// </summary>
        readonly string dir = Fixtures.Dir();

        /// <summary>A multi-page greyscale TIFF; each page holds the given symbols side by side (none: blank),
        /// but a first DataMatrix lies in the top left corner and a next one low on the right.</summary>
        string Tiff(string name, params (BarcodeFormat format, string text)[][] pages)
        {
            // Mode "w" creates the file or overwrites an existing one, so a repeated name replaces
            // the earlier TIFF.
            string path = Path.Combine(dir, name);
            using (Tiff tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w"))
            {
                foreach (var symbols in pages)
                {
                    using (var page = new Bitmap(700, 400))
                    using (Graphics g = Graphics.FromImage(page))
                    {
                        g.Clear(Color.White);
                        for (int i = 0; i < symbols.Length; i++)
                        {
                            // Every symbol is rendered as a 300 x 200 image with a 10 pixel
                            // margin, whatever its format.
                            var writer = new BarcodeWriter { Format = symbols[i].format, Options = { Width = 300, Height = 200, Margin = 10 } };
                            bool dm = symbols[i].format == BarcodeFormat.DATA_MATRIX;
                            // Non-DataMatrix symbols sit on one row at x = 20 and 370, both inside
                            // the 700 pixel width. DataMatrix number 0 lands at (-100, -60) and
                            // number 1 at (450, 175), so both are partly clipped by the page; the
                            // tests still expect both to decode.
                            g.DrawImage(writer.Write(symbols[i].text), dm ? 550 * i - 100 : 20 + 350 * i, dm ? 235 * i - 60 : 50);
                        }
                        // The tags are set again for every page because each directory written
                        // below starts empty.
                        tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
                        tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
                        tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        // With MINISBLACK, 0 is black and 255 is white, which matches the red
                        // channel copied below.
                        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                        tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                        // One byte per pixel, from 8 bits per sample and one sample, so a row
                        // buffer is exactly the page width and is reused for every scanline.
                        var row = new byte[page.Width];
                        for (int y = 0; y < page.Height; y++)
                        {
                            for (int x = 0; x < page.Width; x++)
                                row[x] = page.GetPixel(x, y).R;
                            tiff.WriteScanline(row, y);
                        }
                        // Closing the directory ends this page; the next loop pass then starts a
                        // new one in the same file.
                        tiff.WriteDirectory();
                    }
                }
            }
            return path;
        }

        static string Read(string file, int codeType, out int ret)
        {
            string text = "", errmsg = "";
            // Only the text and return code are kept; any value written back into codeType or
            // errmsg is dropped.
            ret = BarCodeUtils.ReadBarCodeFromTIFFImages(file, ref codeType, ref text, ref errmsg);
            return text;
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            string errmsg = null;
            // Any licence path is expected to be refused with return code 1 and a message.
            Assert.Equal(1, BarCodeUtils.Init("any.lic", ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ReadBarCodeFromTIFFImages_ByCodeType()
        {
            string file = Tiff("two.tif", new[] { (BarcodeFormat.QR_CODE, "QR-TEXT") }, new[] { (BarcodeFormat.CODE_128, "C128-TEXT") },
                new[] { (BarcodeFormat.DATA_MATRIX, "DM-LEFT"), (BarcodeFormat.DATA_MATRIX, "LOT A7/2024") });
            int ret;
            // Code type -1 reads every format: the DataMatrix page comes first with its
            // lower-right symbol before the top-left one, then the Code 128 page, then the QR
            // page, which is the reverse of page order.
            Assert.Equal("LOT A7/2024\r\nDM-LEFT\r\nC128-TEXT\r\nQR-TEXT", Read(file, -1, out ret));
            Assert.Equal(0, ret);
            // Codes 0, 5 and 7 are expected to select QR, Code 128 and DataMatrix respectively,
            // each returning only its own page's text.
            Assert.Equal("QR-TEXT", Read(file, 0, out ret));
            Assert.Equal("C128-TEXT", Read(file, 5, out ret));
            Assert.Equal("LOT A7/2024\r\nDM-LEFT", Read(file, 7, out ret));
            // An empty page set gives a TIFF with no directories; an empty result is reported as a
            // message in the text, with return code 0 rather than an error.
            Assert.Equal("Nothing found with the CodeType : 0", Read(Tiff("blank.tif", new (BarcodeFormat, string)[0]), 0, out ret));
            Assert.Equal(0, ret);
            Read(Path.Combine(dir, "missing.tif"), 0, out ret);
            Assert.Equal(1, ret);
        }

        [Fact]
        public void ReadBarCodeFromTIFFImages_BlankFirstPageKeepsLaterHits()
        {
            string file = Tiff("later.tif", new (BarcodeFormat, string)[0], new[] { (BarcodeFormat.CODE_128, "ONE"), (BarcodeFormat.CODE_128, "TWO") });
            int ret;
            string text = Read(file, 5, out ret);
            // Only the set of hits on the second page is checked, so the lines are sorted before
            // comparing.
            Assert.Equal(new[] { "ONE", "TWO" }, text.Split(new[] { "\r\n" }, System.StringSplitOptions.None).OrderBy(t => t));
        }
    }
}
