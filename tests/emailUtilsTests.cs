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
using Xunit;
using Aspose.Email.Mapi;

namespace TelleTec.Tests
{
    public class emailUtilsTests
    {
        static readonly DateTimeOffset Sent = new DateTimeOffset(2024, 3, 5, 10, 30, 0, TimeSpan.FromHours(1));
        readonly string dir = Fixtures.Dir();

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
            var body = new BodyBuilder { HtmlBody = "<html><body>" + string.Concat(Enumerable.Repeat("<p>Hello body</p>", paragraphs)) + "<img src=\"cid:logo\"></body></html>" };
            body.LinkedResources.Add("logo.png", Png(imageWidth, 20)).ContentId = "logo";
            body.Attachments.Add("report.txt", Encoding.ASCII.GetBytes("report text"));
            var mail = new MimeMessage { Subject = "Réunion d'été", Body = body.ToMessageBody(), Date = Sent };
            mail.From.Add(new MailboxAddress("Alice Martin", "alice@example.com"));
            mail.To.Add(new MailboxAddress("Bob", "bob@example.com"));
            mail.Cc.Add(new MailboxAddress("", "carol@example.com"));
            string path = Path.Combine(dir, name);
            mail.WriteTo(path);
            return path;
        }

        /// <summary>An Outlook message written by MsgKit, from Alice to Bob; fill sets its body and attachments.</summary>
        string Msg(string name, Action<MsgKit.Email> fill)
        {
            string path = Path.Combine(dir, name);
            using (var mail = new MsgKit.Email(new MsgKit.Sender("alice@example.com", "Alice Martin"), "Réunion MSG"))
            {
                mail.Recipients.AddTo("bob@example.com", "Bob");
                mail.SentOn = Sent.UtcDateTime;
                fill(mail);
                mail.Save(path);
            }
            return path;
        }

        string HtmlMsg()
        {
            return Msg("in.msg", m =>
            {
                m.BodyHtml = "<html><body><p>Body of msg</p><img src=\"cid:img1\"></body></html>";
                m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, true, "img1");
                m.Attachments.Add(new MemoryStream(Encoding.ASCII.GetBytes("AB")), "inline.txt", -1, false, "");
                m.Attachments.Add(new MemoryStream(Encoding.ASCII.GetBytes("CD")), "plain.txt", -1, false, "");
            });
        }

        /// <summary>Changes attachment n of an MSG file in place (OpenMcdf).</summary>
        static void Patch(string msg, int n, Action<OpenMcdf.Storage> change)
        {
            using (RootStorage root = RootStorage.Open(msg, FileMode.Open))
                change(root.OpenStorage("__attach_version1.0_#" + n.ToString("X8")));
        }

        static MapiMessage Mapi(string msg)
        {
            return MapiMessage.Load(new MemoryStream(File.ReadAllBytes(msg)), new Aspose.Email.MsgLoadOptions());
        }

        static string Text(string pdf)
        {
            return string.Join("\n", Fixtures.PdfPages(pdf));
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
            Assert.Equal(0, emailUtils.ExtractText(Eml(), output, ref errmsg));
            string text = File.ReadAllText(output);
            Assert.Contains("From: Alice Martin <alice@example.com>", text);
            Assert.Contains("To: Bob <bob@example.com>", text);
            Assert.Contains("Subject: Réunion d'été", text);
            Assert.Contains("Hello body", text);
            Assert.Equal(0, emailUtils.ExtractText(HtmlMsg(), output, ref errmsg));
            text = File.ReadAllText(output);
            Assert.Contains("Subject: Réunion MSG", text);
            Assert.Contains("Body of msg", text);
            Assert.Equal(1, emailUtils.ExtractText(Path.Combine(dir, "missing.eml"), output, ref errmsg));
            Assert.NotEmpty(errmsg);
        }

        [Fact]
        public void Convert_Simple_WithOrWithoutImages()
        {
            string errmsg = "", input = Eml(), pdf = Path.Combine(dir, "out.pdf");
            Assert.Equal(0, emailUtils.Convert(input, pdf, ref errmsg, 1));
            Assert.Contains("From: Alice Martin <alice@example.com>", Text(pdf));
            Assert.Contains("Hello body", Text(pdf));
            using (PdfDocument doc = PdfDocument.Open(pdf))
                Assert.Single(doc.GetPage(1).GetImages());
            Assert.Equal(0, emailUtils.Convert(input, pdf, ref errmsg, 0));
            using (PdfDocument doc = PdfDocument.Open(pdf))
                Assert.Empty(doc.GetPage(1).GetImages());
        }

        [Fact]
        public void Convert_Full_FrenchLabelsPagesAndShrunkImage()
        {
            string errmsg = "", pdf = Path.Combine(dir, "out.pdf");
            int pdfStatus = 0;
            CultureInfo before = Thread.CurrentThread.CurrentCulture, us = new CultureInfo("en-US");
            Assert.Equal(0, emailUtils.Convert(Eml(), pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, "en-US"));
            string text = Text(pdf);
            // The plain renderer's PDF font has StandardEncoding, so only the ASCII part of é and è reads back.
            foreach (string line in new[] { "De: Alice Martin <alice@example.com>", "A: Bob <bob@example.com>", "Objet: R", "Envoy", "jointes: report.txt" })
                Assert.Contains(line, text);
            Assert.Contains(" le: " + Sent.LocalDateTime.ToString(us.DateTimeFormat.LongDatePattern + " " + us.DateTimeFormat.LongTimePattern, us), text);
            Assert.Equal(1, pdfStatus);
            Assert.Same(before, Thread.CurrentThread.CurrentCulture);

            Assert.Equal(0, emailUtils.Convert(HtmlMsg(), pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, ""));
            Assert.Contains("De: Alice Martin <alice@example.com>", Text(pdf));

            // 150 paragraphs fill three pages; the 1500 px picture is shrunk to the text width (10 mm margins).
            string big = Eml("big.eml", 1500, 150);
            Assert.Equal(0, emailUtils.Convert(big, pdf, "", ref errmsg, ref pdfStatus, 1, 1, 1, "fr-FR"));
            Assert.Single(Fixtures.PdfPages(pdf));
            Assert.Equal(2, pdfStatus);
            Assert.Equal(0, emailUtils.Convert(big, pdf, "", ref errmsg, ref pdfStatus, 0, -1, 1, "fr-FR"));
            Assert.Equal(1, pdfStatus);
            using (PdfDocument doc = PdfDocument.Open(pdf))
            {
                Assert.True(doc.NumberOfPages >= 3);
                var image = doc.GetPages().SelectMany(p => p.GetImages()).Single();
                Assert.Equal(612 - 2 * 72 / 25.4 * 10, image.Bounds.Width, 0);
                Assert.Equal(image.Bounds.Width / 75, image.Bounds.Height, 0);
            }
        }

        [Fact]
        public void GetInfos_WritesIni()
        {
            string errmsg = "", ini = Path.Combine(dir, "out.ini");
            Assert.Equal(0, emailUtils.GetInfos(Eml(), ini, ref errmsg));
            string[] lines = File.ReadAllLines(ini);
            Assert.Equal(new[] { "[EMAILMESSAGE]", "SUBJECT=Réunion d'été" }, lines.Take(2));
            Assert.Contains("UTF8", lines[2]);
            Assert.Equal(new[] { "TO=\"Bob\" <bob@example.com>", "CC=carol@example.com", "BCC=", "FROM=\"Alice Martin\" <alice@example.com>",
                "DATE=" + Sent.LocalDateTime, "ATTACHMENT1=report.txt", "" }, lines.Skip(3));
        }

        [Fact]
        public void SetEmailSubject_RewritesEmlAndMsgInPlace()
        {
            string errmsg = "", eml = Eml(), msg = HtmlMsg(), ini = Path.Combine(dir, "out.ini");
            Assert.Equal(0, emailUtils.SetEmailSubject(eml, "Nouvel objet é", ref errmsg));
            MimeMessage mail = MimeMessage.Load(eml);
            Assert.Equal("Nouvel objet é", mail.Subject);
            Assert.Contains("Hello body", mail.HtmlBody);
            Assert.Equal("report.txt", mail.Attachments.Single().ContentDisposition.FileName);
            Assert.Equal(0, emailUtils.SetEmailSubject(msg, "Objet MSG", ref errmsg));
            using (var read = new MsgReader.Outlook.Storage.Message(msg))
                Assert.Equal("Objet MSG", read.Subject);
            Assert.Equal(0, emailUtils.GetInfos(msg, ini, ref errmsg));
            Assert.Contains("SUBJECT=Objet MSG", File.ReadAllLines(ini));
        }

        [Fact]
        public void ExtractAttachments_NumbersNamesAlreadyThere()
        {
            string errmsg = "", input = Eml(), target = Fixtures.Dir();
            for (int i = 0; i < 3; i++)
                Assert.Equal(0, emailUtils.ExtractAttachments(input, target, ref errmsg));
            Assert.Equal(new[] { "report.txt", "report_1.txt", "report_2.txt" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("report text", File.ReadAllText(Path.Combine(target, "report_2.txt")));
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
            Patch(html, 1, a => { using (var s = a.CreateStream("__substg1.0_3716001F")) { byte[] b = Encoding.Unicode.GetBytes("inline"); s.Write(b, 0, b.Length); } });
            MapiMessage msg = Mapi(html);
            Assert.Equal(new[] { true, true, false }, msg.Attachments.Select(a => emailUtils.IsInlineAttachment(a, msg)));

            msg = Mapi(Msg("text.msg", m => { m.BodyText = "plain"; m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, true, "img1"); }));
            Assert.False(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));

            string rtf = Msg("rtf.msg", m => { m.BodyRtf = @"{\rtf1\ansi Hello}"; m.Attachments.Add(new MemoryStream(Png(30, 30)), "pic.png", -1, false, ""); });
            msg = Mapi(rtf);
            Assert.False(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));
            Patch(rtf, 0, a =>
            {
                using (CfbStream s = a.OpenStream("__properties_version1.0"))
                {
                    var table = new byte[s.Length];
                    s.Read(table, 0, table.Length);
                    int at = 8;
                    while (BitConverter.ToUInt32(table, at) != MapiPropertyTag.PR_ATTACH_METHOD) at += 16;
                    s.Position = at + 8;
                    s.WriteByte(6);
                }
            });
            msg = Mapi(rtf);
            Assert.True(emailUtils.IsInlineAttachment(msg.Attachments[0], msg));
        }

        [Fact]
        public void ResizebigImage_ShrinksOnlyWhatOverflows()
        {
            string html = "<html><body><img src=\"data:image/png;base64," + System.Convert.ToBase64String(Png(1000, 200)) + "\" width=\"1000\" height=\"200\">"
                + "<img src=\"data:image/png;base64," + System.Convert.ToBase64String(Png(40, 20)) + "\" width=\"40\" height=\"20\"></body></html>";
            var doc = new Aspose.Words.Document(new MemoryStream(Encoding.UTF8.GetBytes(html)), new Aspose.Words.Loading.HtmlLoadOptions());
            var shapes = doc.GetChildNodes(Aspose.Words.NodeType.Shape, true).Cast<Aspose.Words.Drawing.Shape>().ToList();
            double smallWidth = shapes[1].Width, smallHeight = shapes[1].Height;
            shapes.ForEach(emailUtils.ResizebigImage);
            Assert.Equal(468, shapes[0].Width, 1);
            Assert.Equal(468 / 5.0, shapes[0].Height, 1);
            Assert.Equal(smallWidth, shapes[1].Width);
            Assert.Equal(smallHeight, shapes[1].Height);
        }
    }
}
