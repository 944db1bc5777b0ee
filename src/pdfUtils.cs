/*
 * Exposes Aspose.Pdf operations as static methods that all use the same convention: they return 0
 * on success and a nonzero code on failure, and they write diagnostic text into the ref errmsg.
 * Init registers a license file with the library, and the other methods rely on that setup.
 * Convert checks the output extension and hands off to one of the two Word converters. ExtractText
 * writes the plain text of a PDF, PdfToPngConvert renders one page as an image, and Concat merges
 * several PDFs into one. The class keeps no state of its own between calls.
 */
using System;
using Aspose.Pdf;
using System.IO;
using System.Collections.Generic;

namespace TelleTec
{
    public class pdfUtils
    {
		/// <summary>
		/// Loads the license from the given path. On failure, errmsg receives only the stack trace,
		/// not the exception message, and the method returns 1.
		/// </summary>
		public static int Init(string licenseFilename,ref string errmsg)
		{
			errmsg = "";

			try
			{
				Aspose.Pdf.License license = new Aspose.Pdf.License();
				license.SetLicense(licenseFilename);
				GC.Collect();
				return 0;
			}
			catch (Exception ex)
			{
				errmsg = ex.StackTrace;
				return 1;
			}
		}
        public static int ExtractText(string inputFile, string outputFile, ref string errmsg)
        {
            try
            {
                // FileShare.ReadWrite lets the source be opened even while another handle still
                // has it open for writing.
                using (FileStream inStream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document(inStream);
                    Aspose.Pdf.Text.TextAbsorber textAbsorber = new Aspose.Pdf.Text.TextAbsorber();
                    textAbsorber.ExtractionOptions.FormattingMode = Aspose.Pdf.Text.TextExtractionOptions.TextFormattingMode.Pure;
                    // Accept makes the absorber visit every page, so Text holds the text of the
                    // whole document and not just one page.
                    pdfDocument.Pages.Accept(textAbsorber);
                    string extractedText = textAbsorber.Text;

                    // StreamWriter creates or overwrites outputFile. WriteLine adds one trailing
                    // newline after the extracted text.
                    using (System.IO.StreamWriter file = new System.IO.StreamWriter(outputFile))
                    {
                        file.WriteLine(extractedText);
                        file.Close();
                    }

                    return 0;
                }
            }
            catch (System.Exception ex)
            {
                // Unlike Init, this keeps the message as well as the stack trace, joined by " | ".
                errmsg = ex.Message + " | " + ex.StackTrace;
                return 1;
            }
            finally
            {
				// This runs on the success path and the failure path, so a full collection follows
				// every call.
				GC.Collect();
			}
		}

        public static int PdfToPngConvert(string inputFile, string outputFile, string fontsPath, ref string errmsg, int firstPageIndex, int pageCount)
        {
            try
            {
                // The document is opened straight from its path, with no explicit sharing mode,
                // unlike ExtractText.
                Document pdfDocument = new Document(inputFile);
                using (var imageStream = new FileStream(outputFile, FileMode.Create))
                {
                    // The PNG is rendered at 70 dpi. The Pages collection is indexed from 1, so
                    // Pages[1] is the first page.
                    Aspose.Pdf.Devices.Resolution resolution = new Aspose.Pdf.Devices.Resolution(70);
                    Aspose.Pdf.Devices.PngDevice pngDevice = new Aspose.Pdf.Devices.PngDevice(resolution);
                    pngDevice.Process(pdfDocument.Pages[1], imageStream);
                    imageStream.Close();
                }

                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.StackTrace;
                return 1;
            }
        }
        public static int PdfToDocConvert(string inputFile, string outputFile, string fontsPath, ref string errmsg, int firstPageIndex, int pageCount)
        {
            try
            {
                Document pdfDocument = new Document(inputFile);

                DocSaveOptions wordSaveOptions = new DocSaveOptions();
                // The default DocSaveOptions format is legacy .doc. Flow recognition is used here,
                // while the .docx variant below sets the format explicitly and uses Textbox
                // recognition.
                wordSaveOptions.Mode = DocSaveOptions.RecognitionMode.Flow;
                wordSaveOptions.RecognizeBullets = true;
                pdfDocument.Save(outputFile, wordSaveOptions);

                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.StackTrace;
                return 1;
            }
        }
        public static int PdfToDocxConvert(string inputFile, string outputFile, string fontsPath, ref string errmsg, int firstPageIndex, int pageCount)
        {
            try
            {
                Document pdfDocument = new Document(inputFile);

                DocSaveOptions wordSaveOptions = new DocSaveOptions();
                wordSaveOptions.Format = DocSaveOptions.DocFormat.DocX;
                wordSaveOptions.Mode = DocSaveOptions.RecognitionMode.Textbox;
                wordSaveOptions.RecognizeBullets = true;
                pdfDocument.Save(outputFile, wordSaveOptions);

                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                errmsg = ex.StackTrace;
                return 1;
            }
        }
        public static int Convert(string inputFile, string outputFile, string fontsPath, ref string errmsg, int firstPageIndex, int pageCount)
        {
            // Stays 2 when the extension is neither .doc nor .docx. The comparison ignores case,
            // so "out.DOCX" matches, while "out.pdf" returns 2 and leaves errmsg as it was.
            int ret = 2;

            string outputExtension = Path.GetExtension(outputFile);
            if (String.Compare(outputExtension, ".doc", true) == 0)
            {
                ret = pdfUtils.PdfToDocConvert(inputFile, outputFile, fontsPath, ref errmsg, firstPageIndex, pageCount);
            }
            else if (String.Compare(outputExtension, ".docx", true) == 0)
            {
                ret = pdfUtils.PdfToDocxConvert(inputFile, outputFile, fontsPath, ref errmsg, firstPageIndex, pageCount);
            }
            return ret;
        }
        /// <summary>
        /// Merges the PDF paths in InputFiles, which are separated by '|', into outputFile in the
        /// order given.
        /// </summary>
        public static int Concat(string InputFiles, string outputFile, ref string errmsg)
        {
            try
            {
                List<string> inputList = new List<string>();
                string[] tabFiles = InputFiles.Split('|');
                foreach (string fileName in tabFiles)
                {
                    // Each entry has its surrounding double quotes removed and then any pipes.
                    // Blank entries are dropped, so "\"a.pdf\"||b.pdf|" yields a.pdf and b.pdf.
                    if(fileName.Trim('"').Trim('|') != "")
                        inputList.Add(fileName.Trim('"').Trim('|'));
                }
                // If nothing is left after filtering, as with "" or "||", the method returns 1
                // with a fixed message and no file is written.
                if (inputList.Count < 1)
                {
                    errmsg = "Incorrect input files";
                    return 1;
                }

                int index = 0;
                // The first file becomes the base document. The loop skips it through index == 1
                // and appends every page of each later file to it.
                Document finalDocument = new Document(inputList[0]);
                foreach (string fileName in inputList)
                {
                    ++index;
                    if (index == 1)
                        continue;
                    Document newDoc = new Document(fileName);
                    finalDocument.Pages.Add(newDoc.Pages);
                }
                // The result is saved to a new path, so none of the input files is changed.
                finalDocument.Save(outputFile);

                GC.Collect();
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message is reported here, without the stack trace.
                errmsg = ex.Message;
                return 1;
            }
        }
    }
}
