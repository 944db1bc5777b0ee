/*
 * Static helpers built on Aspose.Email and Aspose.Words that turn .eml and .msg mail files into
 * plain text or PDF, write header details to an INI-style file, rewrite a message's subject and
 * save its attachments to disk. The conversions share one path: the message is read from a file,
 * rendered by Aspose.Email to MHTML in a MemoryStream, loaded from that stream as an Aspose.Words
 * Document, then saved as text or PDF. The public methods that return int report success as 0, or
 * failure as 1 with the exception message and stack trace joined by " | " in errmsg. The
 * nine-argument Convert changes the thread culture while it runs and restores it whether it
 * succeeds or fails.
 */
using System;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Threading;

using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Layout;
using Aspose.Words.Fonts;
using Aspose.Words.Loading;
using Aspose.Words.Saving;

namespace TelleTec
{
	public class emailUtils
	{
		/// <summary>
		/// Applies the license file to Aspose.Email only; any failure, such as an unreadable file,
		/// is returned as 1 with errmsg filled.
		/// </summary>
		public static int Init(string licenseFilename, ref string errmsg)
		{
			errmsg = "";
			try
			{
				Aspose.Email.License emailLicense = new Aspose.Email.License();			
				emailLicense.SetLicense(licenseFilename);
				System.GC.Collect();
				return(0);
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}

		/// <summary>
		/// Writes a space, a sign, then the absolute hours and minutes as two digits each: "d" with
		/// 2h30 gives "d +0230" and -5h gives "d -0500". The sign comes from Hours alone, so -0h30
		/// gives "d 0030" with no sign.
		/// </summary>
		private static string AppendUTCOffset(string date, TimeSpan ts)
		{
			StringBuilder offset = new StringBuilder(date);
			offset.Append(" ");
			if (ts.Hours > 0)
				offset.Append("+");
			if (ts.Hours < 0)
				offset.Append("-");
			offset.Append(Math.Abs(ts.Hours).ToString("00"));
			offset.Append(Math.Abs(ts.Minutes).ToString("00"));
			return offset.ToString();
		}

		/// <summary>
		/// Shapes without image data are left unchanged. An image is processed if its intrinsic
		/// size or its current display size exceeds the limit box. It is then shrunk to fit the
		/// section's text area.
		/// </summary>
		public static void ResizebigImage(Shape image)
		{
			if (!image.HasImage)
				return;

			PageSetup p = image.ParentParagraph.ParentSection.PageSetup;
			// Inline images are tested against the text area and floating images against the whole
			// page, but both are shrunk to the text area below.
			double w = image.IsInline ? p.PageWidth - p.LeftMargin - p.RightMargin : p.PageWidth;
			double h = image.IsInline ? p.PageHeight - p.TopMargin - p.BottomMargin : p.PageHeight;

			ImageSize size = image.ImageData.ImageSize;
			if (size.WidthPoints > w || size.HeightPoints > h || image.Width > w || image.Height > h)
			{
				// With the ratio locked, setting Width or Height rescales the other side, so an
				// 800x400 pt inline image on a 538 pt wide text area becomes 538x269.
				image.AspectRatioLocked = true;
            
				double newWidth = p.PageWidth - p.LeftMargin - p.RightMargin;
				// Width first: the locked ratio moves the height with it, and the height is
				// checked after.
				if (newWidth < image.Width)
				{
					image.Width = newWidth;
				}
            
				double newHeight = p.PageHeight - p.TopMargin - p.BottomMargin;
				if (newHeight < image.Height)
					image.Height = newHeight;
			}
		}

		/// <summary>
		/// Files ending in .eml, compared case-insensitively, are read as MailMessage and every
		/// other extension as an Outlook MSG through MapiMessage. The MHTML keeps the header block
		/// and full addresses but drops inline images before Words saves plain text.
		/// </summary>
		public static int ExtractText(string inputFile, string outputFile, ref string errmsg)
		{
			errmsg = "";
			try
			{
				// FileShare.ReadWrite lets the file open even while another handle has it open for
				// writing.
				FileStream stream_in = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try
				{
					// Convert document to MemoryStream (Aspose.email rendering to html).
					MemoryStream html = new MemoryStream();
					MhtSaveOptions save_opt = Aspose.Email.SaveOptions.DefaultMhtml;
					save_opt.MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress;
					save_opt.SkipInlineImages = true;
					if (Path.GetExtension(inputFile).ToLower() == ".eml")
						MailMessage.Load(stream_in).Save(html, save_opt);
					else
						MapiMessage.Load(stream_in, new MsgLoadOptions()).Save(html, save_opt);
					// Convert HTML stream
					Aspose.Words.Loading.HtmlLoadOptions load_options = new Aspose.Words.Loading.HtmlLoadOptions(); 
					load_options.LoadFormat=LoadFormat.Mhtml;
					// Limits to 1000 ms the wait for each external resource the HTML refers to, so
					// unreachable links cannot stall the load for long.
					load_options.WebRequestTimeout=1000;
					Document doc = new Document(html, load_options);
					doc.Save(outputFile, SaveFormat.Text);
					doc.Cleanup();
					return(0);
				}
				finally
				{
					// Runs on success and failure alike; an exception still reaches the outer
					// catch after the stream is closed.
					stream_in.Close();
					stream_in.Dispose();
					System.GC.Collect();
				}
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}

		/// <summary>
		/// Decides from the message body type. Plain-text bodies never have inline attachments, RTF
		/// bodies depend on the attach method, and HTML bodies depend on flags, content id and
		/// disposition. Any other body type throws ArgumentOutOfRangeException.
		/// </summary>
		public static bool IsInlineAttachment(MapiAttachment att, MapiMessage msg)
		{
			switch (msg.BodyType)
			{
				case BodyContentType.PlainText:
					return false;
				case BodyContentType.Html:
					if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_FLAGS))
					{
						// A missing value counts as 0, which fails the bit test below.
						long attachFlags = att.GetPropertyLong(MapiPropertyTag.PR_ATTACH_FLAGS) ?? 0;
						if ((attachFlags & 4L) == 4L)
						{
							if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID) ||
								att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID_W))
							{
								// The non-W tag wins when both exist. The match is a plain
								// substring test on the raw HTML body.
								string res = att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID) ?
									att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID].GetString() :
									att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID_W].GetString();
								if (msg.BodyHtml.Contains(res))
								{
									return true;
								}
							}
							// With the flag bit set, an extension property alone is enough to
							// count as inline even when the content id is absent or not found.
							if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_EXTENSION) || att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_EXTENSION_W))
							{
								return true;
							}
							return false;
						}
						// With the flags present but bit 4 clear, only a disposition of exactly
						// "inline" (case-sensitive) makes it inline.
						if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION) && att.GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION) == "inline")
						{
							return true;
						}
						if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION_W) && att.GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION_W) == "inline")
						{
							return true;
						}
					}
					else if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION) && att.GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION) == "inline")
					{
						return true;
					}
					else if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION_W) && att.GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_DISPOSITION_W) == "inline")
					{
						return true;
					}
					return false;
				case BodyContentType.Rtf:
					if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_METHOD))
					{
						long method = att.GetPropertyLong(MapiPropertyTag.PR_ATTACH_METHOD) ?? 0;
						// Only a method value of 6 counts as inline for RTF bodies.
						return method == 6L;
					}
					return false;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Always parses the input as MailMessage whatever its extension. Inline images are kept
		/// only when withImagesFromMsg is 1; any other value drops them. All pages go to the PDF
		/// with default options, and the thread culture is left alone.
		/// </summary>
		public static int Convert(string inputFile, string outputFile, ref string errmsg, int withImagesFromMsg)
		{
			errmsg = "";
			try
			{
				using (Stream stream_in = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
				{
					// Convert document to MemoryStream (Aspose.email rendering to html).
					MemoryStream html = new MemoryStream();
					MhtSaveOptions save_opt = new MhtSaveOptions();
					save_opt.MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress;
					save_opt.SkipInlineImages = (withImagesFromMsg == 1) ? false : true;
					MailMessage.Load(stream_in).Save(html, save_opt);
					// Plain LoadOptions is used here, so no web request timeout is set, unlike the
					// other conversions.
					Aspose.Words.Loading.LoadOptions load_options = new Aspose.Words.Loading.LoadOptions(); 
					load_options.LoadFormat=LoadFormat.Mhtml;
					Document doc = new Document(html, load_options); 
					// conversion html vers PDF via aspose.words
					doc.Save(outputFile, new PdfSaveOptions());
					return(0);
				}
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				return(1);
			}
		}

		/// <summary>
		/// Full PDF conversion with French header labels, optional font folder, and page selection.
		/// pdfStatus is 1 when the whole document is output and 2 when only part of it is. The
		/// thread culture is restored in the finally block, or in the catch when the input fails to open.
		/// </summary>
		public static int Convert(string inputFile, string outputFile, string fontsPath, ref string errmsg, ref int pdfStatus, int firstPageIndex, int pageCount, int withImagesFromMsg, string languageCode)
		{
			errmsg = "";
			// Captured before any change so that both the finally block and the catch can put it
			// back.
			CultureInfo initialCultureInfo = Thread.CurrentThread.CurrentCulture;
			try
			{
				// An empty code becomes fr-FR, and a code that CultureInfo rejects also falls back
				// to fr-FR in the catch below.
				if (languageCode == "")
					languageCode = "fr-FR";
				try
				{
					Thread.CurrentThread.CurrentCulture = new CultureInfo(languageCode);
				}
				catch
				{
					// simulate culture's language
					Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
				}
				// Starts at 1 and may become 2 just before saving; if the save then throws, the
				// method returns 1 with pdfStatus still 2.
				pdfStatus = 1;
				FileStream stream_in = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try
				{
					// Convert document to memory stream (Aspose.email rendering to html).
					MemoryStream html = new MemoryStream();
					MhtSaveOptions save_opt = Aspose.Email.SaveOptions.DefaultMhtml;
					save_opt.MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress | MhtFormatOptions.RenderCalendarEvent | MhtFormatOptions.RenderVCardInfo | MhtFormatOptions.RenderTaskFields;
					save_opt.SkipInlineImages = (withImagesFromMsg == 1) ? false : true;
					TimeZone localZone = TimeZone.CurrentTimeZone;
					TimeSpan currentOffset = localZone.GetUtcOffset(DateTime.Now);
					// Each Replace swaps only the English label text inside the library's template
					// and keeps the rest of the template. The Cc, Bcc and Importance lines replace
					// a label with itself, so those labels stay as they were.
					save_opt.FormatTemplates["From"] = save_opt.FormatTemplates["From"].Replace("From", "De");
					save_opt.FormatTemplates["Cc"] = save_opt.FormatTemplates["Cc"].Replace("Cc", "Cc");
					save_opt.FormatTemplates["Bcc"] = save_opt.FormatTemplates["Bcc"].Replace("Bcc", "Bcc");
					save_opt.FormatTemplates["To"] = save_opt.FormatTemplates["To"].Replace("To", "A");
					save_opt.FormatTemplates["Subject"] = save_opt.FormatTemplates["Subject"].Replace("Subject", "Objet");
					save_opt.FormatTemplates["Sent"] = save_opt.FormatTemplates["Sent"].Replace("Sent", "Envoyé le");
					// The date template is replaced outright by the culture's long date and long
					// time patterns; for fr-FR that is "dddd d MMMM yyyy HH:mm:ss".
					save_opt.FormatTemplates["DateTime"] = Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongDatePattern + " " + Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongTimePattern;
					save_opt.FormatTemplates["Attachments"] = save_opt.FormatTemplates["Attachments"].Replace("Attachments", "Pièces jointes");
					save_opt.FormatTemplates["Show Time As"] = save_opt.FormatTemplates["Show Time As"].Replace("Show Time As", "Afficher la disponibilité");
					save_opt.FormatTemplates["Location"] = save_opt.FormatTemplates["Location"].Replace("Location", "Emplacement");
					save_opt.FormatTemplates["Start"] = save_opt.FormatTemplates["Start"].Replace("Start", "Début");
					save_opt.FormatTemplates["End"] = save_opt.FormatTemplates["End"].Replace("End", "Fin");
					save_opt.FormatTemplates["Importance"] = save_opt.FormatTemplates["Importance"].Replace("Importance", "Importance");
					save_opt.FormatTemplates["Organizer"] = save_opt.FormatTemplates["Organizer"].Replace("Organizer", "Organisateur");
					save_opt.FormatTemplates["Recurrence"] = save_opt.FormatTemplates["Recurrence"].Replace("Recurrence", "Périodicité");
					save_opt.FormatTemplates["Recurrence Pattern"] = save_opt.FormatTemplates["Recurrence Pattern"].Replace("Recurrence Pattern", "Critère de périodicité");
					save_opt.FormatTemplates["Required Attendees"] = save_opt.FormatTemplates["Required Attendees"].Replace("Required Attendees", "Participants obligatoires");
					save_opt.FormatTemplates["Categories"] = save_opt.FormatTemplates["Categories"].Replace("Categories", "Catégories");
					save_opt.PreserveOriginalDate = false;
					if (Path.GetExtension(inputFile).ToLower() == ".eml")
					{
						Aspose.Email.MailMessage msg = Aspose.Email.MailMessage.Load(stream_in);
						// For .eml input the offset is the local zone's offset at the message's
						// own date, so daylight saving at that date counts. A July message on a
						// machine set to Paris time gets +02:00 and a January one +01:00. MSG
						// input gets no offset change.
						msg.TimeZoneOffset = localZone.GetUtcOffset(msg.Date.ToLocalTime()); // timezoneoffset
						msg.Save(html, save_opt);
					}
					else
						MapiMessage.Load(stream_in, new MsgLoadOptions()).Save(html, save_opt);

					// When fontsPath is set, that folder, including its subfolders, is appended
					// after the existing sources, so the default sources are searched first.
					FontSettings fontSetting = new FontSettings();
					if (fontsPath != "")
					{
						ArrayList list = new ArrayList(fontSetting.GetFontsSources());
						FolderFontSource source = new FolderFontSource(fontsPath, true);
						list.Add(source);
						FontSourceBase[] new_sources = (FontSourceBase[])list.ToArray(typeof(FontSourceBase));
						fontSetting.SetFontsSources(new_sources);
					}
					// Convert HTML stream (via Aspose.words.loading).
					Aspose.Words.Loading.HtmlLoadOptions load_options = new Aspose.Words.Loading.HtmlLoadOptions(); 
					load_options.LoadFormat=LoadFormat.Mhtml;
					load_options.WebRequestTimeout=1000;
					load_options.FontSettings = fontSetting;
					if (fontsPath != "")
					{
						StreamReader sr;
						string line;
						// The name is joined without a separator, so fontsPath must end with one
						// for substitution.conf to be found.
						string filename = fontsPath + "substitution.conf";
						if (File.Exists(filename))
						{
							sr = new StreamReader(filename);
							char[] carray = {'='};
							// Each line reads "FontA=FontB" and adds FontB as a substitute for
							// FontA. Lines without '=' are skipped, and text after a second '=' is
							// ignored. This runs after FontSettings was assigned to the load
							// options, but it is the same object, so the rules still reach the
							// load.
							while ((line = sr.ReadLine()) != null)
							{
								string[] result = line.Split(carray);
								if (result.Length >= 2)
								{
									fontSetting.SubstitutionSettings.TableSubstitution.AddSubstitutes(result[0], new string[]{result[1]});
								}
							}
							sr.Close();
							sr.Dispose();
						}
					}
					Document doc = new Document(html, load_options);
					DocumentBuilder builder = new DocumentBuilder(doc);
					// The builder's PageSetup is that of the section at its cursor, the first
					// section for a new builder, which gets 10 mm (about 28.35 pt) margins. They
					// are set before resizing so images there are measured against these margins.
					builder.PageSetup.LeftMargin = ConvertUtil.MillimeterToPoint(10);
					builder.PageSetup.RightMargin = ConvertUtil.MillimeterToPoint(10);
					builder.PageSetup.TopMargin = ConvertUtil.MillimeterToPoint(10);
					builder.PageSetup.BottomMargin = ConvertUtil.MillimeterToPoint(10);
					foreach (Shape image in doc.GetChildNodes(NodeType.Shape, true))
					{
						ResizebigImage(image);
					}
					// Reading PageCount lays out the document, so the margins and image sizes
					// above are already reflected in it.
					int iTotalPageCount = doc.PageCount;
					PdfSaveOptions pdfSaveOptions = new PdfSaveOptions();
					PageRange pageRange;
					// Page indexes are zero-based. With 5 pages: first 2 and count 2 gives pages 2
					// to 3. First 3 and count 5 runs past the end, so the range is 3 to the last
					// page. A start past the last page, such as 7, restarts at page 0 and outputs
					// everything.
					if (pageCount == -1 || firstPageIndex + pageCount > iTotalPageCount)
						pageRange = new PageRange((firstPageIndex + 1 > iTotalPageCount) ? 0 : firstPageIndex, int.MaxValue);
					else
						pageRange =new PageRange((firstPageIndex + 1 > iTotalPageCount) ? 0 : firstPageIndex, firstPageIndex + pageCount - 1);
					pdfSaveOptions.PageSet = new PageSet(pageRange);
					// Images are stored as JPEG at quality 75 and text streams are
					// Flate-compressed.
					pdfSaveOptions.ImageCompression = PdfImageCompression.Jpeg;
					pdfSaveOptions.JpegQuality = 75;
					pdfSaveOptions.TextCompression = PdfTextCompression.Flate;
					// check outputed pages reduction if conversion is successfull
					if (firstPageIndex < iTotalPageCount && (firstPageIndex > 0 || (pageCount != -1 && pageCount < iTotalPageCount)))
						pdfStatus = 2;
					doc.Save(outputFile, pdfSaveOptions);	
					doc.Cleanup();
					html.Dispose();
					return(0);
				}
				finally
				{
					// Restores the culture and closes the input on every exit from the inner
					// block; a rethrown exception restores it again in the outer catch.
					Thread.CurrentThread.CurrentCulture = initialCultureInfo;
					stream_in.Close();
					stream_in.Dispose();
					System.GC.Collect();
				}
			}
		  	catch(Exception e)
			{
				Thread.CurrentThread.CurrentCulture = initialCultureInfo;
				errmsg = e.Message + " | " + e.StackTrace;
				return(1);
			}
		}

		/// <summary>
		/// The writer is opened before the message is parsed, so a load failure leaves an empty
		/// output file. Null address fields write an empty value, the date is shown in local time
		/// with the current culture's format, and attachments are numbered from 1 as ATTACHMENT1,
		/// ATTACHMENT2 and so on.
		/// </summary>
		public static int GetInfos(string inputMailFile, string outputIniFile, ref string errmsg)
		{
			errmsg = "";
			try
			{
				using (StreamWriter my_output_ini_file = new StreamWriter(outputIniFile))
				{
					MailMessage mail_src = MailMessage.Load(inputMailFile);
					my_output_ini_file.WriteLine("[EMAILMESSAGE]");
					my_output_ini_file.WriteLine("SUBJECT=" + mail_src.Subject);
					my_output_ini_file.WriteLine("SUBJECT_ENCODING=" + mail_src.SubjectEncoding?.ToString());
					my_output_ini_file.WriteLine("TO=" + mail_src.To?.ToString());
					my_output_ini_file.WriteLine("CC=" + mail_src.CC?.ToString());
					my_output_ini_file.WriteLine("BCC=" + mail_src.Bcc?.ToString());
					my_output_ini_file.WriteLine("FROM=" + mail_src.From?.ToString());
					my_output_ini_file.WriteLine("DATE=" + mail_src.Date.ToLocalTime().ToString());
					int index_attach = 1;
					foreach (Attachment am in mail_src.Attachments)
					{
						my_output_ini_file.WriteLine("ATTACHMENT" + index_attach.ToString() + "=" + am.Name);
						index_attach++;
					}
					my_output_ini_file.WriteLine("");
					my_output_ini_file.Close();
				}
				System.GC.Collect();
				return(0);
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}

		/// <summary>
		/// Overwrites the input file in place. A .msg extension (any case) is saved as Outlook MSG
		/// and every other extension as EML.
		/// </summary>
		public static int SetEmailSubject(string inputMailFile, string subject, ref string errmsg)
		{
			errmsg = "";
			try
			{
				MailMessage mail_src = MailMessage.Load(inputMailFile);
				mail_src.Subject = subject;
				if (string.Compare(Path.GetExtension(inputMailFile), ".msg", StringComparison.OrdinalIgnoreCase) == 0)
				{
					MsgSaveOptions saveOptions = new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormat);
					mail_src.Save(inputMailFile, saveOptions);
				}
				else
				{
					EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
					mail_src.Save(inputMailFile, saveOptions);
				}
				System.GC.Collect();
				return(0);
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}

		/// <summary>
		/// Only the file-name part of each attachment name is kept. A clash gets a numbered suffix:
		/// if report.pdf and report_1.pdf exist, the next is report_2.pdf. Two attachments with the
		/// same name in one message also get distinct files, because the first one exists by the
		/// time the second is saved.
		/// </summary>
		public static int ExtractAttachments(string inputMailFile, string targetDir, ref string errmsg)
		{
			errmsg = "";
			try
			{
				MailMessage mail_src = MailMessage.Load(inputMailFile);
				foreach (Attachment am in mail_src.Attachments)
				{
					string attName = Path.GetFileName(am.Name);
					string fileName = Path.GetFileNameWithoutExtension(attName);
					string extName = Path.GetExtension(attName);
					string fullName = Path.Combine(targetDir, attName);
					int i = 1;
					while (File.Exists(fullName))
					{
						fullName = Path.Combine(targetDir, fileName + "_" + i.ToString() + extName);
						i++;
					}
					am.Save(fullName);
				}
				System.GC.Collect();
				return(0);
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}

		/// <summary>
		/// Builds a small HTML message in memory and runs it through the same MHTML render, Words
		/// load and PDF save as the converters. The output is discarded and only success or failure
		/// is reported.
		/// </summary>
		public static int Preload(ref string errmsg)
		{
			try
			{
				MailMessage inMail = new MailMessage();
				inMail.IsBodyHtml = true;
				inMail.HtmlBody = "<html><head>P.msoNormal {MARGIN-TOP: 0px; FONT-FAMILY: Helvetica, \"Times New Roman\"; COLOR: #ffffcc; MARGIN-LEFT: 0px; FONT-SIZE: 10pt}LI.msoNormal {	MARGIN-TOP: 0px; FONT-FAMILY: Helvetica, \"Times New Roman\"; COLOR: #ffffcc; MARGIN-LEFT: 0px; FONT-SIZE: 10pt}</style></head><body id=\"ridBody\" background=\"Blank Bkgrd.gif\" bgcolor=\"#ffffff\"><div>blabla</p></body></html>";	
				MailAddress MyInMailAddress = new MailAddress("someone@mail.example");
				inMail.To.Add(MyInMailAddress);
				// convert to mht
				MemoryStream ms = new MemoryStream();
				MhtSaveOptions saveOptions = new MhtSaveOptions();
				saveOptions.MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.WriteCompleteEmailAddress;
				inMail.Save(ms, saveOptions);
				// load the mht in aspose.words
				Document doc = new Document(ms);
				// save as pdf
				PdfSaveOptions pdfSaveOptions = new PdfSaveOptions();
				PageRange pageRange = new PageRange(0, Int32.MaxValue);
				pdfSaveOptions.PageSet = new PageSet(pageRange);
				doc.Save(ms, pdfSaveOptions);	
				doc.Cleanup();
				ms.Dispose();
				System.GC.Collect();
				return(0);
			}
		  	catch(Exception e)
			{
				errmsg = e.Message + " | " + e.StackTrace;
				System.GC.Collect();
				return(1);
			}
		}
	}
}
