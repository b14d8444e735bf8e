// Stand-in for the OpenPop.NET header classes (OpenPop.Mime.Header) that the e-mail trigger reads.
// The header fields are decoded by MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using MimeKit;

namespace OpenPop.Mime.Header
{
    /// <summary>
    /// The decoded header fields of a message.
    /// </summary>
    public class MessageHeader
    {
        internal MessageHeader(MimeMessage message)
        {
            Subject = message.Subject;
            From = message.From.Mailboxes.Select(address => new RfcMailAddress(address)).FirstOrDefault();
            Sender = message.Sender == null ? null : new RfcMailAddress(message.Sender);
            To = RfcMailAddress.ToList(message.To);
            Cc = RfcMailAddress.ToList(message.Cc);
            Bcc = RfcMailAddress.ToList(message.Bcc);
            ReplyToList = RfcMailAddress.ToList(message.ReplyTo);
            MessageId = message.MessageId;
            MimeVersion = message.Headers[HeaderId.MimeVersion]?.Trim();
            DateSent = message.Date.UtcDateTime;
            Received = message.Headers.Where(header => header.Id == HeaderId.Received)
                .Select(header => new Received(header.Value)).ToList();

            // The Content-* fields of the message belong to its body entity.
            MimeEntity body = message.Body;
            ContentType = body == null ? new System.Net.Mime.ContentType() : MessagePart.ToContentType(body.ContentType);
            ContentDescription = body?.Headers[HeaderId.ContentDescription]?.Trim();
            ContentLocation = body?.ContentLocation?.ToString();

            if (message.Importance != MessageImportance.Normal)
                Importance = message.Importance == MessageImportance.High ? MailPriority.High : MailPriority.Low;
            else if (message.XPriority != XMessagePriority.Normal)
                Importance = message.XPriority < XMessagePriority.Normal ? MailPriority.High : MailPriority.Low;
            else if (message.Priority != MessagePriority.Normal)
                Importance = message.Priority == MessagePriority.Urgent ? MailPriority.High : MailPriority.Low;
            else
                Importance = MailPriority.Normal;
        }

        /// <summary>
        /// Unlike OpenPop.NET's MessageHeader, which also offers the raw Date text, a
        /// ContentTransferEncoding property and the unknown header fields, this stub has only the
        /// properties below, each set once by the constructor from MimeKit's parse.
        /// </summary>
        public string Subject { get; private set; }
        public RfcMailAddress From { get; private set; }
        public RfcMailAddress Sender { get; private set; }
        public List<RfcMailAddress> To { get; private set; }
        public List<RfcMailAddress> Cc { get; private set; }
        public List<RfcMailAddress> Bcc { get; private set; }
        public List<RfcMailAddress> ReplyToList { get; private set; }
        public string MessageId { get; private set; }
        public string MimeVersion { get; private set; }
        public string ContentDescription { get; private set; }
        public string ContentLocation { get; private set; }
        public System.Net.Mime.ContentType ContentType { get; private set; }
        public MailPriority Importance { get; private set; }
        public List<Received> Received { get; private set; }

        /// <summary>
        /// The Date field in UTC; DateTime.MinValue when the message has none.
        /// </summary>
        public DateTime DateSent { get; private set; }
    }

    /// <summary>
    /// One address of an address field.
    /// </summary>
    public class RfcMailAddress
    {
        internal RfcMailAddress(MailboxAddress address)
        {
            Address = address.Address;
            DisplayName = address.Name ?? string.Empty;
            try { MailAddress = new MailAddress(address.Address, address.Name); }
            catch (FormatException) { }
        }

        public string Address { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Null when System.Net.Mail cannot parse the address.
        /// </summary>
        public MailAddress MailAddress { get; private set; }
        public bool HasValidMailAddress { get { return MailAddress != null; } }

        internal static List<RfcMailAddress> ToList(InternetAddressList addresses)
        {
            return addresses.Mailboxes.Select(address => new RfcMailAddress(address)).ToList();
        }
    }

    /// <summary>
    /// One Received field: its date is the text after the last semicolon.
    /// </summary>
    public class Received
    {
        internal Received(string value)
        {
            DateTimeOffset date;
            int semicolon = value.LastIndexOf(';');
            Date = semicolon >= 0 && MimeKit.Utils.DateUtils.TryParse(value.Substring(semicolon + 1), out date)
                ? date.UtcDateTime : DateTime.MinValue;
        }

        public DateTime Date { get; private set; }
    }

    /// <summary>
    /// The transfer encodings of RFC 2045.
    /// </summary>
    public enum ContentTransferEncoding
    {
        SevenBit,
        EightBit,
        QuotedPrintable,
        Base64,
        Binary
    }
}
