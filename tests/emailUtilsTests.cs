/*
 * Exercises the emailUtils entry points (text extraction, PDF conversion, INI export, subject
 * rewrite, attachment extraction, inline detection and image shrinking) against messages built at
 * run time. Eml writes a MIME message with MimeKit and Msg writes an Outlook .msg with MsgKit into
 * the test's fixture directory. Patch and AtProperty then reopen a .msg as a compound file with
 * OpenMcdf to change attachment properties, and Mapi reloads it with Aspose for
 * IsInlineAttachment. PDFs produced by Convert are read back with PdfPig, as page text through
 * Text and as drawn pictures through Images. The entry points return 0 on success, and where a
 * test feeds a missing input, 1 with errmsg filled.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MimeKit;
using OpenMcdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;
using Aspose.Email.Mapi;

namespace TelleTec.Tests
{
    public class emailUtilsTests
    {
        /// <summary>
        /// Fixed send time at UTC+1; the date assertions format its LocalDateTime, so the expected
        /// strings follow the time zone of the machine running the tests.
        /// </summary>
        static readonly DateTimeOffset Sent = new DateTimeOffset(2024, 3, 5, 10, 30, 0, TimeSpan.FromHours(1));
        /// <summary>
        /// Taken once per test, because xUnit creates a new instance of the class for each [Fact].
        /// </summary>
        readonly string dir = Fixtures.Dir();

        /// <summary>
        /// Encodes a solid PNG of the given size in memory; the sizes drive the shrink checks, e.g.
        /// 1500 x 20 px gives the 75:1 ratio asserted in Convert_Full.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.SteelBlue);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>An HTML e-mail with an inline cid: image, To, Cc, an attachment and a non-ASCII subject.</summary>
        string Eml(string name = "in.eml", int imageWidth = 40, int paragraphs = 1)
        {
            // The <img> points at the linked resource through cid:, so the picture is part of the
            // body rather than a listed attachment; paragraphs repeats the body text so the page
            // count can be pushed up.
            var body = new BodyBuilder { HtmlBody = "<html><body>" + string.Concat(Enumerable.Repeat("<p>Hello body</p>", paragraphs)) + "<img src=\"cid:logo\"></body></html>" };
            // ContentId must equal the "logo" in the cid: reference, or the picture would not be
            // tied to the HTML.
            body.LinkedResources.Add("logo.png", Png(imageWidth, 20)).ContentId = "logo";
            body.Attachments.Add("report.txt", Encoding.ASCII.GetBytes("report text"));
            var forwarded = new MimeMessage { Subject = "Transféré", Body = new TextPart("plain") { Text = "forwarded text" } };
            // Second attachment is a whole nested message; its file name comes from the
            // disposition, and the tests expect it after report.txt in every listing.
            body.Attachments.Add(new MessagePart { Message = forwarded, ContentDisposition = new ContentDisposition("attachment") { FileName = "transfere.eml" } });
            var mail = new MimeMessage { Subject = "Réunion d'été", Body = body.ToMessageBody(), Date = Sent };
            mail.From.Add(new MailboxAddress("Alice Martin", "alice@example.com"));
            mail.To.Add(new MailboxAddress("Bob", "bob@example.com"));
            // Empty display name, so GetInfos writes the bare address in its CC line.
            mail.Cc.Add(new MailboxAddress("", "carol@example.com"));
            string path = Path.Combine(dir, name);
            mail.WriteTo(path);
            return path;
        }

        /// <summary>An Outlook message written by MsgKit, from Alice to Bob; fill sets its body and attachments.</summary>
        string Msg(string name, Action<MsgKit.Email> fill)
        {
            string path = Path.Combine(dir, name);
            // The Email is disposed only after Save, so everything fill set is in the file.
            using (var mail = new MsgKit.Email(new MsgKit.Sender("alice@example.com", "Alice Martin"), "Réunion MSG"))
            {
                mail.Recipients.AddTo("bob@example.com", "Bob");
                // MsgKit gets the UTC instant of Sent, so the .msg shows the same local send time
                // as the .eml in the French date check.
                mail.SentOn = Sent.UtcDateTime;
                fill(mail);
                mail.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Three attachments at indexes 0, 1 and 2: a PNG flagged inline with content id img1 that
        /// the HTML references, and two one-byte text files not flagged inline;
        /// IsInlineAttachment_ByBodyType patches 0 and 1.
        /// </summary>
        string HtmlMsg()
        {
            return Msg("in.msg", m =>
            {
                m.BodyHtml = "<html><body><p>Body of msg</p><img src=\"cid:img1\"></body></html>";
                m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, true, "img1");
                m.Attachments.Add(new MemoryStream(new byte[1]), "inline.txt", -1, false, "");
                m.Attachments.Add(new MemoryStream(new byte[1]), "plain.txt", -1, false, "");
            });
        }

        /// <summary>
        /// Opens the .msg read-write and passes change the storage of attachment n, named with n as
        /// eight upper-case hex digits, e.g. n = 1 gives "__attach_version1.0_#00000001"; the root
        /// is disposed when change returns.
        /// </summary>
        static void Patch(string msg, int n, Action<OpenMcdf.Storage> change)
        {
            using (RootStorage root = RootStorage.Open(msg, FileMode.Open))
                change(root.OpenStorage("__attach_version1.0_#" + n.ToString("X8")));
        }

        /// <summary>Hands the attachment's property table positioned on the entry of the tag.</summary>
        static void AtProperty(OpenMcdf.Storage a, long tag, Action<CfbStream> write)
        {
            // Reads the whole table, then checks 16-byte entries starting at offset 8 (8, 24, 40,
            // ...) until the first four bytes equal tag, and hands write the stream at that
            // entry's start; a tag not in the table runs past the buffer and BitConverter throws.
            using (CfbStream s = a.OpenStream("__properties_version1.0"))
            {
                var table = new byte[s.Length];
                s.Read(table, 0, table.Length);
                for (s.Position = 8; BitConverter.ToUInt32(table, (int)s.Position) != tag; s.Position += 16) { }
                write(s);
            }
        }

        static MapiMessage Mapi(string msg)
        {
            // Loads from an in-memory copy, so the message holds no handle on the file and the
            // test can Patch it again before the next load.
            return MapiMessage.Load(new MemoryStream(File.ReadAllBytes(msg)), new Aspose.Email.MsgLoadOptions());
        }

        static string Text(string pdf)
        {
            // Joins the text of every page with newlines, so a Contains check sees the whole
            // document.
            return string.Join("\n", Fixtures.PdfPages(pdf));
        }

        static IPdfImage[] Images(string pdf)
        {
            // ToArray runs inside the using, so the images are collected before the document is
            // disposed.
            using (PdfDocument doc = PdfDocument.Open(pdf))
                return doc.GetPages().SelectMany(p => p.GetImages()).ToArray();
        }

        [Fact]
        public void Init_RefusesLicence()
        {
            string errmsg = null;
            Assert.Equal(1, emailUtils.Init("any.lic", ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void ExtractText_HeadersAndBody()
        {
            string errmsg = "", output = Path.Combine(dir, "out.txt");
            // The .eml output must carry the header lines, the non-ASCII subject and the body
            // text.
            Assert.Equal(0, emailUtils.ExtractText(Eml(), output, ref errmsg));
            foreach (string line in new[] { "From: Alice Martin <alice@example.com>", "To: Bob <bob@example.com>", "Subject: Réunion d'été", "Hello body" })
                Assert.Contains(line, File.ReadAllText(output));
            Assert.Equal(0, emailUtils.ExtractText(HtmlMsg(), output, ref errmsg));
            foreach (string line in new[] { "From: Alice Martin <alice@example.com>", "Subject: Réunion MSG", "Body of msg" })
                Assert.Contains(line, File.ReadAllText(output));
            // A missing input returns 1 and fills errmsg rather than throwing.
            Assert.Equal(1, emailUtils.ExtractText(Path.Combine(dir, "missing.eml"), output, ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void Convert_Simple_WithOrWithoutImages()
        {
            string errmsg = "", input = Eml(), pdf = Path.Combine(dir, "out.pdf");
            // With 1 as the last argument the cid logo is drawn once; with 0 the same message
            // gives a PDF with no picture at all.
            Assert.Equal(0, emailUtils.Convert(input, pdf, ref errmsg, 1));
            Assert.Contains("From: Alice Martin <alice@example.com>", Text(pdf));
            Assert.Contains("Hello body", Text(pdf));
            Assert.Single(Images(pdf));
            Assert.Equal(0, emailUtils.Convert(input, pdf, ref errmsg, 0));
            Assert.Empty(Images(pdf));
        }

        [Fact]
        public void Convert_Full_FrenchLabelsPagesAndShrunkImage()
        {
            string errmsg = "", pdf = Path.Combine(dir, "out.pdf");
            int pdfStatus = 0;
            CultureInfo before = Thread.CurrentThread.CurrentCulture, fr = new CultureInfo("fr-FR");
            // Start 0 and count -1 convert the whole message; a full conversion reports pdfStatus
            // 1.
            Assert.Equal(0, emailUtils.Convert(Eml(), pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, "fr-FR"));
            string text = Text(pdf);
            foreach (string line in new[] { "De: Alice Martin <alice@example.com>", "A: Bob <bob@example.com>", "Objet: Réunion d'été", "Pièces jointes: report.txt, transfere.eml" })
                Assert.Contains(line, text);
            // The expected date uses the fr-FR long date and long time patterns applied to the
            // local send time.
            string sent = "Envoyé le: " + Sent.LocalDateTime.ToString(fr.DateTimeFormat.LongDatePattern + " " + fr.DateTimeFormat.LongTimePattern, fr);
            Assert.Contains(sent, text);
            Assert.Equal(1, pdfStatus);
            // Convert switches culture to write the French labels but puts back the caller's own
            // CultureInfo object, on the failing call below as well.
            Assert.Same(before, Thread.CurrentThread.CurrentCulture);
            Assert.Equal(1, emailUtils.Convert(Path.Combine(dir, "none.eml"), pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, "fr-FR"));
            Assert.Same(before, Thread.CurrentThread.CurrentCulture);

            Assert.Equal(0, emailUtils.Convert(HtmlMsg(), pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, ""));
            text = Text(pdf);
            Assert.Contains("De: Alice Martin <alice@example.com>", text);
            // An empty language for the .msg still yields the French labels and date.
            Assert.Contains(sent, text); // "" falls back to fr-FR

            // 150 paragraphs fill three pages; the 1500 px picture is shrunk to the text width (10 mm margins).
            string big = Eml("big.eml", 1500, 150);
            // Start 2 and count 1 keep only the third page; pdfStatus 2 marks a partial output,
            // against 1 for the full run below.
            Assert.Equal(0, emailUtils.Convert(big, pdf, "", ref errmsg, ref pdfStatus, 2, 1, 1, "fr-FR"));
            Assert.Single(Fixtures.PdfPages(pdf));
            Assert.Equal(2, pdfStatus);
            Assert.Equal(0, emailUtils.Convert(big, pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, "fr-FR"));
            Assert.Equal(1, pdfStatus);
            Assert.True(Fixtures.PdfPages(pdf).Length >= 3);
            IPdfImage image = Assert.Single(Images(pdf));
            // 10 mm = 72 / 25.4 * 10 ≈ 28.35 pt, so the text width is 612 - 56.69 ≈ 555.31 pt;
            // precision 0 compares rounded values.
            Assert.Equal(612 - 2 * 72 / 25.4 * 10, image.Bounds.Width, 0);
            // The 1500 x 20 px picture keeps its 75:1 ratio after shrinking, ≈ 555.31 / 75 ≈ 7.40
            // pt high.
            Assert.Equal(image.Bounds.Width / 75, image.Bounds.Height, 0);
        }

        [Fact]
        public void GetInfos_WritesIni()
        {
            string errmsg = "", ini = Path.Combine(dir, "out.ini");
            Assert.Equal(0, emailUtils.GetInfos(Eml(), ini, ref errmsg));
            string[] lines = File.ReadAllLines(ini);
            Assert.Equal(new[] { "[EMAILMESSAGE]", "SUBJECT=Réunion d'été" }, lines.Take(2));
            // Only requires the third line to mention UTF8.
            Assert.Contains("UTF8", lines[2]);
            // TO quotes the display name, the nameless CC is a bare address, BCC is written empty,
            // DATE is LocalDateTime in the default format, attachments are numbered from 1, and
            // the last line read is empty.
            Assert.Equal(new[] { "TO=\"Bob\" <bob@example.com>", "CC=carol@example.com", "BCC=", "FROM=\"Alice Martin\" <alice@example.com>",
                "DATE=" + Sent.LocalDateTime, "ATTACHMENT1=report.txt", "ATTACHMENT2=transfere.eml", "" }, lines.Skip(3));
        }

        [Fact]
        public void SetEmailSubject_RewritesEmlAndMsgInPlace()
        {
            string errmsg = "", eml = Eml(), msg = HtmlMsg(), ini = Path.Combine(dir, "out.ini");
            // The .eml is rewritten in place: the non-ASCII subject changes while the HTML body
            // and the first attachment survive.
            Assert.Equal(0, emailUtils.SetEmailSubject(eml, "Nouvel objet é", ref errmsg));
            MimeMessage mail = MimeMessage.Load(eml);
            Assert.Equal("Nouvel objet é", mail.Subject);
            Assert.Contains("Hello body", mail.HtmlBody);
            Assert.Equal("report.txt", mail.Attachments.First().ContentDisposition.FileName);
            Assert.Equal(0, emailUtils.SetEmailSubject(msg, "Objet MSG", ref errmsg));
            // The new .msg subject is read back through GetInfos.
            Assert.Equal(0, emailUtils.GetInfos(msg, ini, ref errmsg));
            Assert.Contains("SUBJECT=Objet MSG", File.ReadAllLines(ini));
        }

        [Fact]
        public void ExtractAttachments_NumbersNamesAlreadyThere()
        {
            // A second Fixtures.Dir call; the listing below holds only extracted files, with no
            // in.eml.
            string errmsg = "", input = Eml(), target = Fixtures.Dir();
            // Three runs into one folder: an existing name gets _1, then _2 before the extension,
            // and nothing is overwritten.
            for (int i = 0; i < 3; i++)
                Assert.Equal(0, emailUtils.ExtractAttachments(input, target, ref errmsg));
            Assert.Equal(new[] { "report.txt", "report_1.txt", "report_2.txt", "transfere.eml", "transfere_1.eml", "transfere_2.eml" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("report text", File.ReadAllText(Path.Combine(target, "report_2.txt")));
            // The nested message is written as a loadable .eml keeping its own subject.
            Assert.Equal("Transféré", MimeMessage.Load(Path.Combine(target, "transfere.eml")).Subject);
        }

        [Fact]
        public void Preload_Succeeds()
        {
            string errmsg = "";
            Assert.Equal(0, emailUtils.Preload(ref errmsg));
        }

        [Fact]
        public void IsInlineAttachment_ByBodyType()
        {
            string html = HtmlMsg();
            // Without its extension property, the picture is inline only through the content id in the body.
            Patch(html, 0, a => { a.Delete("__substg1.0_3703001F"); AtProperty(a, MapiPropertyTag.PR_ATTACH_EXTENSION_W, s => s.Write(new byte[4], 0, 4)); });
            // Attachment 1 gets a new Unicode string property holding "inline", which makes it
            // count as inline although MsgKit wrote it as not inline; attachment 2 is left as
            // written.
            Patch(html, 1, a => { using (var s = a.CreateStream("__substg1.0_3716001F")) { byte[] b = Encoding.Unicode.GetBytes("inline"); s.Write(b, 0, b.Length); } });
            MapiMessage msg = Mapi(html);
            Assert.Equal(new[] { true, true, false }, msg.Attachments.Select(a => emailUtils.IsInlineAttachment(a, msg)));

            // A plain-text body cannot refer to a content id, so even a picture flagged inline
            // with img1 is not inline.
            msg = Mapi(Msg("text.msg", m => { m.BodyText = "plain"; m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, true, "img1"); }));
            Assert.False(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));

            string rtf = Msg("rtf.msg", m => { m.BodyRtf = @"{\rtf1\ansi Hello}"; m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, false, ""); });
            msg = Mapi(rtf);
            // Under an RTF body an ordinary attachment is not inline; only after the patch below
            // is it reported inline.
            Assert.False(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));
            // Skips the four tag bytes and the next four to reach the first byte of the entry's
            // value.
            Patch(rtf, 0, a => AtProperty(a, MapiPropertyTag.PR_ATTACH_METHOD, s => { s.Position += 8; s.WriteByte(6); })); // ATTACH_OLE
            msg = Mapi(rtf);
            Assert.True(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));
        }

        [Fact]
        public void ResizebigImage_ShrinksOnlyWhatOverflows()
        {
            Func<int, string> img = width => "<img src=\"data:image/png;base64," + System.Convert.ToBase64String(Png(width, width / 5)) + "\">";
            // Three pictures: 1000 x 200 px with no size attributes, 40 x 8 px, and 40 x 8 px
            // declared 1200 x 2400 by attributes.
            string html = "<html><body>" + img(1000) + img(40) + img(40).Replace("<img", "<img width=\"1200\" height=\"2400\"") + "</body></html>";
            var doc = new Aspose.Words.Document(new MemoryStream(Encoding.UTF8.GetBytes(html)), new Aspose.Words.Loading.HtmlLoadOptions());
            var shapes = doc.GetChildNodes(Aspose.Words.NodeType.Shape, true).Cast<Aspose.Words.Drawing.Shape>().ToList();
            double smallWidth = shapes[1].Width, smallHeight = shapes[1].Height;
            // Each shape is handled alone; the third fails both limits and is scaled by the
            // stricter one, 648 / 1800 = 0.36, so 900 x 1800 becomes 324 x 648 with its ratio
            // kept.
            shapes.ForEach(emailUtils.ResizebigImage);
            Assert.Equal(468, shapes[0].Width, 1); // the text width of a 612 pt page with 72 pt margins
            // Height follows the width in the 5:1 ratio, 468 / 5 = 93.6 pt.
            Assert.Equal(468 / 5.0, shapes[0].Height, 1);
            // A picture inside both limits keeps the size Aspose gave it on load.
            Assert.Equal(new[] { smallWidth, smallHeight }, new[] { shapes[1].Width, shapes[1].Height });
            Assert.Equal(new[] { 324.0, 648.0 }, new[] { shapes[2].Width, shapes[2].Height }); // 900x1800 pt, too wide and too tall
        }
    }
}
