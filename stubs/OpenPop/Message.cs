// Stand-in for the OpenPop.NET MIME classes (OpenPop.Mime) that src/OpenPop and the e-mail trigger
// call. Parsing (headers, encoded words, multipart, transfer encodings, charsets) is handed on to
// MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using OpenPop.Mime.Header;
using OpenPop.Mime.Traverse;

namespace OpenPop.Mime
{
    /// <summary>
    /// A message as retrieved from the server.
    /// </summary>
    public class Message
    {
        public Message(byte[] rawMessage)
        {
            RawMessage = rawMessage;
            var mimeMessage = MimeKit.MimeMessage.Load(new MemoryStream(rawMessage));
            Headers = new MessageHeader(mimeMessage);
            MessagePart = new MessagePart(mimeMessage.Body ?? new MimeKit.TextPart("plain") { Text = "" });
        }

        public byte[] RawMessage { get; private set; }

        public MessageHeader Headers { get; private set; }

        /// <summary>
        /// The body: a leaf, or a multipart holding the other parts.
        /// </summary>
        public MessagePart MessagePart { get; private set; }

        public List<MessagePart> FindAllAttachments()
        {
            return new AttachmentFinder().VisitMessage(this);
        }

        /// <summary>
        /// The text parts that are not attachments, in the order they appear.
        /// </summary>
        internal List<MessagePart> FindAllTextVersions()
        {
            return new TextVersionFinder().VisitMessage(this).Where(part => !part.IsAttachment).ToList();
        }

        /// <summary>
        /// Rebuilds the message for sending: addresses, subject, the first text part as the body,
        /// the other text parts as alternate views, and the attachments.
        /// </summary>
        public MailMessage ToMailMessage()
        {
            var mail = new MailMessage { Body = string.Empty };
            if (Headers.From != null && Headers.From.HasValidMailAddress)
                mail.From = Headers.From.MailAddress;
            if (Headers.Sender != null && Headers.Sender.HasValidMailAddress)
                mail.Sender = Headers.Sender.MailAddress;
            AddAddresses(mail.ReplyToList, Headers.ReplyToList);
            AddAddresses(mail.To, Headers.To);
            AddAddresses(mail.CC, Headers.Cc);
            AddAddresses(mail.Bcc, Headers.Bcc);
            mail.Subject = Headers.Subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Priority = Headers.Importance;

            List<MessagePart> texts = FindAllTextVersions();
            foreach (MessagePart text in texts)
            {
                if (text == texts[0])
                {
                    mail.Body = text.GetBodyAsText();
                    mail.BodyEncoding = text.BodyEncoding;
                    mail.IsBodyHtml = text.ContentType.MediaType == "text/html";
                }
                else
                    mail.AlternateViews.Add(new AlternateView(new MemoryStream(text.Body), text.ContentType));
            }

            foreach (MessagePart part in FindAllAttachments())
            {
                var attachment = new Attachment(new MemoryStream(part.Body), part.ContentType);
                if (!string.IsNullOrEmpty(part.FileName))
                    attachment.Name = part.FileName;
                if (!string.IsNullOrEmpty(part.ContentId))
                    attachment.ContentId = part.ContentId;
                mail.Attachments.Add(attachment);
            }
            return mail;
        }

        private static void AddAddresses(MailAddressCollection target, List<RfcMailAddress> addresses)
        {
            foreach (RfcMailAddress address in addresses.Where(a => a.HasValidMailAddress))
                target.Add(address.MailAddress);
        }
    }

    /// <summary>
    /// One MIME entity of a message.
    /// </summary>
    public class MessagePart
    {
        private readonly MimeKit.MimeEntity _entity;

        internal MessagePart(MimeKit.MimeEntity entity)
        {
            _entity = entity;
            var multipart = entity as MimeKit.Multipart;
            if (multipart != null)
                MessageParts = multipart.Select(child => new MessagePart(child)).ToList();
            ContentType = ToContentType(entity.ContentType);
        }

        internal static System.Net.Mime.ContentType ToContentType(MimeKit.ContentType mimeContentType)
        {
            var contentType = new System.Net.Mime.ContentType(mimeContentType.MimeType);
            foreach (MimeKit.Parameter parameter in mimeContentType.Parameters)
                contentType.Parameters[parameter.Name] = parameter.Value;
            return contentType;
        }

        public System.Net.Mime.ContentType ContentType { get; private set; }

        public string ContentId { get { return _entity.ContentId; } }

        /// <summary>
        /// From Content-Disposition, else from the name parameter of Content-Type; null when neither
        /// is given.
        /// </summary>
        public string FileName
        {
            get { return _entity.ContentDisposition?.FileName ?? _entity.ContentType.Name; }
        }

        public bool IsMultiPart { get { return MessageParts != null; } }

        /// <summary>
        /// The parts of a multipart entity, null for a leaf.
        /// </summary>
        public List<MessagePart> MessageParts { get; private set; }

        public bool IsText { get { return !IsMultiPart && _entity.ContentType.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// A leaf that is not text, or that is marked as an attachment.
        /// </summary>
        public bool IsAttachment { get { return !IsMultiPart && (!IsText || _entity.IsAttachment); } }

        /// <summary>
        /// The charset of the part; UTF-8 when it has none or an unknown one.
        /// </summary>
        public Encoding BodyEncoding
        {
            get
            {
                try { return _entity.ContentType.CharsetEncoding ?? Encoding.UTF8; }
                catch (Exception) { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// The content with its transfer encoding (base64, quoted-printable) undone.
        /// </summary>
        public byte[] Body
        {
            get
            {
                var body = new MemoryStream();
                var part = _entity as MimeKit.MimePart;
                if (part != null && part.Content != null)
                    part.Content.DecodeTo(body);
                else if (_entity is MimeKit.MessagePart)
                    ((MimeKit.MessagePart)_entity).Message.WriteTo(body);
                return body.ToArray();
            }
        }

        public string GetBodyAsText()
        {
            return GetBodyAsText(BodyEncoding);
        }

        public string GetBodyAsText(Encoding encoding)
        {
            return encoding.GetString(Body);
        }
    }
}

namespace OpenPop.Mime.Traverse
{
    /// <summary>
    /// A visitor over the parts of a message: a leaf gives an answer, and a multipart merges the
    /// answers of its parts.
    /// </summary>
    public abstract class AnswerMessageTraverser<TAnswer>
    {
        public TAnswer VisitMessage(Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            return VisitMessagePart(message.MessagePart);
        }

        public TAnswer VisitMessagePart(MessagePart messagePart)
        {
            if (messagePart == null)
                throw new ArgumentNullException("messagePart");
            if (!messagePart.IsMultiPart)
                return CaseLeaf(messagePart);
            return MergeLeafAnswers(messagePart.MessageParts.Select(VisitMessagePart).ToList());
        }

        protected abstract TAnswer CaseLeaf(MessagePart messagePart);

        protected abstract TAnswer MergeLeafAnswers(List<TAnswer> leafAnswers);
    }
}
