/*
 * Wraps Aspose.BarCode behind integer status codes. Init applies a license file.
 * ReadBarCodeFromTIFFImages walks every page of a multi-page image, collects the text of each
 * barcode of the chosen symbology and returns it through ref parameters. Both methods return 0 on
 * success and 1 after a caught exception, with the details put in errmsg.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Aspose.BarCode;
using Aspose.BarCode.BarCodeRecognition;

namespace TelleTec
{
    public class BarCodeUtils
    {
        /// <summary>
        /// Returns 0 once the license file is applied and 1 if applying it throws. errmsg is reset
        /// to empty first, and on failure it holds only the stack trace, not the exception message.
        /// </summary>
        public static int Init(string licenseFilename, ref string errmsg)
        {
            errmsg = "";

            try
            {
                Aspose.BarCode.License license = new Aspose.BarCode.License();
                license.SetLicense(licenseFilename);

                GC.Collect();

                return 0;
            }
            catch (System.Exception e)
            {
                errmsg = e.StackTrace;
                return 1;
            }
        }

        public static int ReadBarCodeFromTIFFImages(string inputFile, ref int CodeType, ref string CodeText, ref string errmsg)
        {
            string DecodedTexts = "";
            string TheDecodedText = "";
            int numberOfKnownBarcodes = 0;
            BaseDecodeType barcodeType = DecodeType.QR;


            // Maps the caller's numeric code to a decode type. -1 means all supported types, 1 and
            // 2 both give Code39, and 3 and 4 both give Code93. Any value outside -1 to 7 keeps
            // the QR default set above.
            switch (CodeType)
            {
                case -1:
                    barcodeType = DecodeType.AllSupportedTypes;
                    break;
                case 0:
                    barcodeType = DecodeType.QR;
                    break;
                case 1:
                    barcodeType = DecodeType.Code39;
                    break;
                case 2:
                    barcodeType = DecodeType.Code39;
                    break;
                case 3:
                    barcodeType = DecodeType.Code93;
                    break;
                case 4:
                    barcodeType = DecodeType.Code93;
                    break;
                case 5:
                    barcodeType = DecodeType.Code128;
                    break;
                case 6:
                    barcodeType = DecodeType.Code32;
                    break;
                case 7:
                    barcodeType = DecodeType.DataMatrix;
                    break;
            }

            try
            {
                using (Image tiffImage = Image.FromFile(inputFile))
                {
                    // Frames are counted along the page dimension, so a single-page image gives 1
                    // and the loop runs once.
                    int pages = tiffImage.GetFrameCount(FrameDimension.Page);

                    for (int pageId = 0; pageId < pages; pageId++)
                    {
                        tiffImage.SelectActiveFrame(FrameDimension.Page, pageId);
                        // SelectActiveFrame changes which page the same image object exposes, so
                        // the cast yields the current page. An image that is not a bitmap throws
                        // here and ends in the catch, returning 1.
                        var bitmap = (Bitmap)tiffImage;

                        BarCodeReader reader = new BarCodeReader(bitmap, barcodeType);

                        // Use high quality recognition
                        reader.QualitySettings = QualitySettings.HighQuality;

                        // There are multiple barcodes on the image
                        BarCodeResult[] allResults = reader.ReadBarCodes();

                        // Texts are prepended, so the final string lists barcodes newest first. A
                        // and B on page 0 and C on page 1 give "C\r\nB\r\nA", since the trailing
                        // CRLF is cut after each page.
                        for (int resIndex = 0; resIndex < allResults.Length; resIndex++)
                        {
                            BarCodeResult result = allResults[resIndex];
                            numberOfKnownBarcodes++;

                            if(numberOfKnownBarcodes == 1)
                            {
                                TheDecodedText = result.CodeText;
                            }

                            // Write each found barcode codetext in one string
                            DecodedTexts = result.CodeText + "\r\n" + DecodedTexts;
                        }


                        // When the last page is done with nothing found, this message becomes
                        // the text.
                        if (DecodedTexts.Length == 0 && pageId == pages - 1)
                        {
                            // This message is set only when no page yielded anything, because
                            // earlier results keep DecodedTexts non-empty. The method still
                            // returns 0, and the message comes back as CodeText.
                            DecodedTexts = "Nothing found with the CodeType : " + CodeType.ToString();
                        }
                        else if (DecodedTexts.EndsWith("\r\n"))
                        {
                            // Delete the last "\r\n"
                            DecodedTexts = DecodedTexts.Substring(0, DecodedTexts.Length - 2);
                        }
                    }

                    // A single barcode returns its text as read. Two or more return the
                    // CRLF-joined list, and none returns the message.
                    if (numberOfKnownBarcodes == 1)
                    {
                        CodeText = TheDecodedText;
                    }
                    else
                    {
                        CodeText = DecodedTexts;
                    }

                    // Return code
                    return 0;
                }
            }
            catch (System.Exception e)
            {
                // errmsg is written only here, so on success the caller's value is left as it was.
                errmsg = e.Message + " | " + e.StackTrace;
                // Return code
                return 1;
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
