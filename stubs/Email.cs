// Stand-in for Aspose.Email (not served here): the members src/ calls. MimeKit holds the message and
// writes EML and MHTML; MsgReader reads Outlook .msg files into the same model, and OpenMcdf reads the
// MSG attachments' MAPI properties and rewrites an MSG's subject in place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using OpenMcdf;
using Outlook = MsgReader.Outlook;

namespace Aspose.Email
{
    /// <summary>Licensing is not available in the stand-in: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            // Every call throws here, whatever licence is named, while Aspose.Email's SetLicense
            // applies a valid licence file and throws only when the licence cannot be found or
            // read.
            throw new InvalidOperationException("No licence can be applied: this is a stand-in for Aspose.Email.");
        }
    }

    [Flags]
    public enum MhtFormatOptions
    {
        WriteHeader = 1,
        WriteCompleteEmailAddress = 2,
        RenderCalendarEvent = 4,
        RenderVCardInfo = 8,
        RenderTaskFields = 16
    }

    public enum MailMessageSaveType
    {
        EmlFormat,
        OutlookMessageFormat
    }

    public abstract class SaveOptions
    {
        public static MhtSaveOptions DefaultMhtml
        {
            get { return new MhtSaveOptions(); }
        }
    }

    /// <summary>MHTML output: an optional header block, each field through its template ("{0}" is the value).</summary>
    public class MhtSaveOptions : SaveOptions
    {
        static readonly string[] Labels = { "From", "Sent", "To", "Cc", "Bcc", "Subject", "Attachments", "Show Time As", "Location",
            "Start", "End", "Importance", "Organizer", "Recurrence", "Recurrence Pattern", "Required Attendees", "Categories" };

        public MhtFormatOptions MhtFormatOptions { get; set; }
        public bool SkipInlineImages { get; set; }
        public bool PreserveOriginalDate { get; set; } = true;
        public Dictionary<string, string> FormatTemplates { get; } = Labels.ToDictionary(l => l, l => "<p>" + l + ": {0}</p>");

        public MhtSaveOptions()
        {
            FormatTemplates["DateTime"] = "dddd, MMMM d, yyyy h:mm tt";
        }
    }

    public class EmlSaveOptions : SaveOptions
    {
        /// <summary>
        /// The save type is ignored here, whereas in Aspose.Email it picks the format that these
        /// options write.
        /// </summary>
        public EmlSaveOptions(MailMessageSaveType type) { }
    }

    public class MsgSaveOptions : SaveOptions
    {
        /// <summary>
        /// The save type is ignored here too, whereas in Aspose.Email it picks the output format.
        /// </summary>
        public MsgSaveOptions(MailMessageSaveType type) { }
    }

    public class MsgLoadOptions
    {
    }

    public class MailAddress
    {
        internal readonly MailboxAddress Box;

        public MailAddress(string address)
        {
            Box = new MailboxAddress("", address);
        }

        internal MailAddress(MailboxAddress box)
        {
            Box = box;
        }

        public override string ToString()
        {
            return Box.ToString();
        }
    }

    public class MailAddressCollection
    {
        internal readonly InternetAddressList List;

        internal MailAddressCollection(InternetAddressList list)
        {
            List = list;
        }

        public void Add(MailAddress address)
        {
            List.Add(address.Box);
        }

        public override string ToString()
        {
            return List.ToString();
        }
    }

    public class Attachment
    {
        readonly MimeEntity part;

        internal Attachment(MimeEntity part)
        {
            this.part = part;
        }

        /// <summary>The file name; an attached message without one is named by its subject.</summary>
        public string Name
        {
            get
            {
                string name = part.ContentDisposition?.FileName ?? part.ContentType.Name;
                return name == null && part is MessagePart message ? message.Message.Subject + ".eml" : name;
            }
        }

        public void Save(string fileName)
        {
            using (FileStream file = File.Create(fileName))
            {
                if (part is MessagePart message)
                    message.Message.WriteTo(file);
                else
                    ((MimePart)part).Content.DecodeTo(file);
            }
        }
    }

    public class MailMessage
    {
        internal MimeMessage Mime = new MimeMessage();
        byte[] msg;

        public static MailMessage Load(string fileName)
        {
            return FromBytes(File.ReadAllBytes(fileName));
        }

        public static MailMessage Load(Stream stream)
        {
            return FromBytes(Streams.ReadAll(stream));
        }

        /// <summary>A compound file (D0 CF 11 E0) is an Outlook MSG; anything else is MIME.</summary>
        internal static MailMessage FromBytes(byte[] bytes)
        {
            if (bytes.Length > 4 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
                return FromMsg(bytes);
            var mail = new MailMessage { Mime = MimeMessage.Load(new MemoryStream(bytes)) };
            mail.TimeZoneOffset = mail.Mime.Date.Offset;
            return mail;
        }

        static MailMessage FromMsg(byte[] bytes)
        {
            var mail = new MailMessage { msg = bytes };
            using (var m = new Outlook.Storage.Message(new MemoryStream(bytes), FileAccess.Read, false))
            {
                MimeMessage mime = mail.Mime;
                mime.Subject = m.Subject ?? "";
                if (m.Sender != null && !string.IsNullOrEmpty(m.Sender.Email))
                    mime.From.Add(new MailboxAddress(m.Sender.DisplayName, m.Sender.Email));
                foreach (Outlook.Storage.Recipient r in m.Recipients)
                {
                    var box = new MailboxAddress(r.DisplayName == r.Email ? "" : r.DisplayName, r.Email ?? "");
                    (r.Type == Outlook.RecipientType.Cc ? mime.Cc : r.Type == Outlook.RecipientType.Bcc ? mime.Bcc : mime.To).Add(box);
                }
                if (m.SentOn.HasValue)
                    mime.Date = m.SentOn.Value;
                else
                    mime.Headers.Remove(HeaderId.Date);
                var body = new BodyBuilder { HtmlBody = m.BodyHtml, TextBody = m.BodyText };
                foreach (Outlook.Storage.Attachment a in m.Attachments.OfType<Outlook.Storage.Attachment>())
                {
                    if (a.IsInline && !string.IsNullOrEmpty(a.ContentId))
                        body.LinkedResources.Add(a.FileName, a.Data).ContentId = a.ContentId;
                    else
                        body.Attachments.Add(a.FileName, a.Data);
                }
                mime.Body = body.ToMessageBody();
                mail.TimeZoneOffset = mime.Date.Offset;
            }
            return mail;
        }

        public string Subject
        {
            get { return Mime.Subject; }
            set { Mime.Subject = value; }
        }

        /// <summary>The charset of an encoded-word Subject header, else null.</summary>
        public Encoding SubjectEncoding
        {
            get
            {
                Header subject = Mime.Headers.FirstOrDefault(h => h.Id == HeaderId.Subject);
                Match m = subject == null ? Match.Empty : Regex.Match(Encoding.ASCII.GetString(subject.RawValue), @"=\?([^?*]+)");
                try { return m.Success ? Encoding.GetEncoding(m.Groups[1].Value) : null; } catch (ArgumentException) { return null; }
            }
        }

        public MailAddressCollection To
        {
            get { return new MailAddressCollection(Mime.To); }
        }

        public MailAddressCollection CC
        {
            get { return new MailAddressCollection(Mime.Cc); }
        }

        public MailAddressCollection Bcc
        {
            get { return new MailAddressCollection(Mime.Bcc); }
        }

        public MailAddress From
        {
            get { MailboxAddress box = Mime.From.Mailboxes.FirstOrDefault(); return box == null ? null : new MailAddress(box); }
        }

        /// <summary>The date in UTC.</summary>
        public DateTime Date
        {
            get { return Mime.Date.UtcDateTime; }
        }

        public TimeSpan TimeZoneOffset { get; set; }

        /// <summary>
        /// Only a stored flag in this stub, and nothing here reads it; setting HtmlBody does not
        /// set it, whereas Aspose.Email ties the flag to whether the body is HTML.
        /// </summary>
        public bool IsBodyHtml { get; set; }

        public string HtmlBody
        {
            get { return Mime.HtmlBody; }
            // Setting the HTML replaces the whole MIME body with one HTML part, so any text part
            // and attachments are dropped, unlike Aspose.Email, which changes only the HTML body.
            set { var part = new TextPart("html"); part.SetText("utf-8", value); Mime.Body = part; }
        }

        public IEnumerable<Attachment> Attachments
        {
            get { return Mime.BodyParts.Where(p => p.IsAttachment || p.ContentDisposition == null && p.ContentType.Name != null && p.ContentId == null).Select(p => new Attachment(p)).ToList(); }
        }

        public void Save(string fileName, EmlSaveOptions options)
        {
            Mime.WriteTo(fileName);
        }

        /// <summary>Only a message read from an MSG is written as MSG: its own file, the subject rewritten.</summary>
        public void Save(string fileName, MsgSaveOptions options)
        {
            // Any message not loaded from an MSG is refused here, while Aspose.Email can convert a
            // message loaded from EML into MSG. Also, only the subject reaches the saved MSG:
            // other edits to the model are not written.
            if (msg == null)
                throw new NotSupportedException("Only a message read from an MSG file can be saved as MSG.");
            File.WriteAllBytes(fileName, Msg.SetSubject(msg, Subject));
        }

        /// <summary>MHTML: multipart/related, the HTML (header block, then body) and the inline images.</summary>
        public void Save(Stream stream, MhtSaveOptions options)
        {
            string html = Mime.HtmlBody;
            if (html == null)
                html = "<html><body><p>" + WebUtility.HtmlEncode(Mime.TextBody ?? "").Replace("\r\n", "\n").Replace("\n", "<br>") + "</p></body></html>";
            if (options.SkipInlineImages)
                html = Regex.Replace(html, "<img[^>]*src=[\"']?cid:[^>]*>", "", RegexOptions.IgnoreCase);
            // Of the format flags, only WriteHeader and WriteCompleteEmailAddress are acted on
            // here. The calendar, vCard and task flags change nothing, unlike Aspose.Email, which
            // renders those items.
            if ((options.MhtFormatOptions & MhtFormatOptions.WriteHeader) != 0)
            {
                Match body = Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
                int at = body.Success ? body.Index + body.Length : 0;
                html = html.Insert(at, Header(options));
            }
            var related = new Multipart("related");
            var root = new TextPart("html");
            root.SetText("utf-8", html);
            related.Add(root);
            if (!options.SkipInlineImages)
                foreach (MimePart part in Mime.BodyParts.OfType<MimePart>().Where(p => !p.IsAttachment && p.ContentId != null))
                    related.Add(part);
            var mht = new MimeMessage { Subject = Subject, Body = related };
            mht.WriteTo(stream);
        }

        string Header(MhtSaveOptions options)
        {
            bool complete = (options.MhtFormatOptions & MhtFormatOptions.WriteCompleteEmailAddress) != 0;
            Func<InternetAddressList, string> names = list => string.Join("; ", list.Mailboxes.Select(b =>
                string.IsNullOrEmpty(b.Name) ? b.Address : complete ? b.Name + " <" + b.Address + ">" : b.Name));
            string sent = null;
            if (Mime.Headers.Contains(HeaderId.Date))
            {
                DateTime date = options.PreserveOriginalDate ? Mime.Date.DateTime : Date + TimeZoneOffset;
                sent = date.ToString(options.FormatTemplates["DateTime"]);
            }
            var fields = new[]
            {
                new KeyValuePair<string, string>("From", names(Mime.From)),
                new KeyValuePair<string, string>("Sent", sent),
                new KeyValuePair<string, string>("To", names(Mime.To)),
                new KeyValuePair<string, string>("Cc", names(Mime.Cc)),
                new KeyValuePair<string, string>("Bcc", names(Mime.Bcc)),
                new KeyValuePair<string, string>("Subject", Subject),
                new KeyValuePair<string, string>("Attachments", string.Join(", ", Attachments.Select(a => a.Name)))
            };
            return string.Concat(fields.Where(f => !string.IsNullOrEmpty(f.Value))
                .Select(f => options.FormatTemplates[f.Key].Replace("{0}", WebUtility.HtmlEncode(f.Value))));
        }
    }

    /// <summary>The compound-file side of an MSG, read and written with OpenMcdf.</summary>
    internal static class Msg
    {
        /// <summary>Every MAPI property of a storage: a fixed value's 8 bytes, or a variable one's stream.</summary>
        public static Dictionary<long, byte[]> Properties(Storage storage, int headerSize)
        {
            var props = new Dictionary<long, byte[]>();
            byte[] table = Streams.ReadAll(storage.OpenStream("__properties_version1.0"));
            for (int i = headerSize; i + 16 <= table.Length; i += 16)
                props[BitConverter.ToUInt32(table, i)] = table.Skip(i + 8).Take(8).ToArray();
            foreach (EntryInfo entry in storage.EnumerateEntries().Where(e => e.Name.StartsWith("__substg1.0_")))
                if (entry.Type == EntryType.Stream)
                    props[System.Convert.ToUInt32(entry.Name.Substring(12, 8), 16)] = Streams.ReadAll(storage.OpenStream(entry.Name));
            return props;
        }

        /// <summary>The MSG with its subject properties (PR_SUBJECT_W, PR_NORMALIZED_SUBJECT_W) rewritten.</summary>
        public static byte[] SetSubject(byte[] bytes, string subject)
        {
            var file = new MemoryStream();
            file.Write(bytes, 0, bytes.Length);
            using (RootStorage root = RootStorage.Open(file, StorageModeFlags.LeaveOpen))
            {
                byte[] value = Encoding.Unicode.GetBytes(subject);
                foreach (uint tag in new uint[] { 0x0037001F, 0x0E1D001F, 0x003D001F })
                {
                    if (tag == 0x003D001F) value = new byte[0];
                    string name = "__substg1.0_" + tag.ToString("X8");
                    if (tag != 0x0037001F && !root.ContainsEntry(name))
                        continue;
                    using (CfbStream s = root.ContainsEntry(name) ? root.OpenStream(name) : root.CreateStream(name))
                    {
                        s.SetLength(0);
                        s.Write(value, 0, value.Length);
                    }
                    SetSize(root, tag, value.Length + 2);
                }
            }
            return file.ToArray();
        }

        /// <summary>Writes a variable-length property's size into the message's property table (header 32 bytes).</summary>
        static void SetSize(RootStorage root, uint tag, int size)
        {
            using (CfbStream s = root.OpenStream("__properties_version1.0"))
            {
                byte[] table = Streams.ReadAll(s);
                int at = 32;
                while (at + 16 <= table.Length && BitConverter.ToUInt32(table, at) != tag)
                    at += 16;
                s.Position = at;
                s.Write(BitConverter.GetBytes(tag), 0, 4);
                s.Write(BitConverter.GetBytes(6), 0, 4);
                s.Write(BitConverter.GetBytes(size), 0, 4);
                s.Write(new byte[4], 0, 4);
            }
        }
    }
}

namespace Aspose.Email.Mapi
{
    public enum BodyContentType
    {
        PlainText,
        Html,
        Rtf
    }

    public static class MapiPropertyTag
    {
        public const long PR_ATTACH_EXTENSION = 0x3703001E;
        public const long PR_ATTACH_EXTENSION_W = 0x3703001F;
        public const long PR_ATTACH_METHOD = 0x37050003;
        public const long PR_ATTACH_CONTENT_ID = 0x3712001E;
        public const long PR_ATTACH_CONTENT_ID_W = 0x3712001F;
        public const long PR_ATTACH_FLAGS = 0x37140003;
        public const long PR_ATTACH_CONTENT_DISPOSITION = 0x3716001E;
        public const long PR_ATTACH_CONTENT_DISPOSITION_W = 0x3716001F;
    }

    /// <summary>A property's raw value: 8 bytes for a fixed type, the stream's bytes for a string.</summary>
    public class MapiProperty
    {
        readonly long tag;
        readonly byte[] data;

        internal MapiProperty(long tag, byte[] data)
        {
            this.tag = tag;
            this.data = data;
        }

        internal long Long
        {
            get { return BitConverter.ToInt32(data, 0); }
        }

        public string GetString()
        {
            Encoding encoding = (tag & 0xFFFF) == 0x1F ? Encoding.Unicode : Encoding.Default;
            return encoding.GetString(data).TrimEnd('\0');
        }
    }

    public class MapiPropertyCollection
    {
        readonly Dictionary<long, byte[]> props;

        internal MapiPropertyCollection(Dictionary<long, byte[]> props)
        {
            this.props = props;
        }

        public bool ContainsKey(long tag)
        {
            return props.ContainsKey(tag);
        }

        public MapiProperty this[long tag]
        {
            get { return new MapiProperty(tag, props[tag]); }
        }
    }

    public class MapiAttachment
    {
        internal MapiAttachment(Dictionary<long, byte[]> props)
        {
            Properties = new MapiPropertyCollection(props);
        }

        public MapiPropertyCollection Properties { get; }

        public long? GetPropertyLong(long tag)
        {
            return Properties.ContainsKey(tag) ? Properties[tag].Long : (long?)null;
        }

        public string GetPropertyString(long tag)
        {
            return Properties.ContainsKey(tag) ? Properties[tag].GetString() : null;
        }
    }

    public class MapiMessage
    {
        byte[] bytes;
        MailMessage mail;

        /// <summary>The message model, read when first needed (an RTF body's OLE attachments need none).</summary>
        MailMessage Mail
        {
            get { return mail ?? (mail = MailMessage.FromBytes(bytes)); }
        }

        /// <summary>The attachments in storage order (the callers get them to ask IsInlineAttachment).</summary>
        public List<MapiAttachment> Attachments { get; } = new List<MapiAttachment>();

        public BodyContentType BodyType { get; private set; }

        public string BodyHtml
        {
            get { return Mail.HtmlBody; }
        }

        /// <summary>The body type from the MSG's own body streams: HTML, else compressed RTF, else plain text.</summary>
        public static MapiMessage Load(Stream stream, MsgLoadOptions options)
        {
            // The load options are ignored here, while Aspose.Email applies them when reading the
            // message.
            byte[] bytes = Streams.ReadAll(stream);
            var message = new MapiMessage { bytes = bytes };
            using (RootStorage root = RootStorage.Open(new MemoryStream(bytes)))
            {
                Func<string, bool> has = name => root.ContainsEntry("__substg1.0_" + name);
                message.BodyType = has("10130102") || has("1013001F") || has("1013001E") ? BodyContentType.Html
                    : has("10090102") ? BodyContentType.Rtf : BodyContentType.PlainText;
                foreach (EntryInfo entry in root.EnumerateEntries().Where(e => e.Name.StartsWith("__attach_version1.0_#")).OrderBy(e => e.Name))
                    message.Attachments.Add(new MapiAttachment(Msg.Properties(root.OpenStorage(entry.Name), 8)));
            }
            return message;
        }

        public void Save(Stream stream, MhtSaveOptions options)
        {
            Mail.Save(stream, options);
        }
    }
}
