using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OpenPop.Mime;
using OpenPop.Mime.Header;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// One message retrieved by the e-mail trigger in one POP3 session.
    /// </summary>
    public class TriggerMailMessage
    {
        public TriggerMailMessage(int messageIndex)
        {
            MessageIndex = messageIndex;
        }

        /// <summary>
        /// The 1-based POP3 message number, valid only in the session that retrieved the message.
        /// </summary>
        public int MessageIndex { get; private set; }

        public Message MimeMessage { get; set; }

        public MessageHeader Header { get { return MimeMessage.Headers; } }

        /// <summary>
        /// Identifies the message across sessions: the MIME boundary of a multipart message, else
        /// its Message-ID, else a hash of the whole message.
        /// </summary>
        public string BodyBoundary
        {
            get
            {
                using (var md5 = MD5.Create())
                    return Header.ContentType.Boundary ?? Header.MessageId ?? Convert.ToBase64String(md5.ComputeHash(MimeMessage.RawMessage));
            }
        }

        /// <summary>
        /// The body text: the first plain text part, else the first other text part (HTML).
        /// </summary>
        private MessagePart BodyPart
        {
            get
            {
                var texts = MimeMessage.FindAllTextVersions();
                return texts.FirstOrDefault(part => part.ContentType.MediaType == "text/plain") ?? texts.FirstOrDefault();
            }
        }

        public string EmailBody { get { var part = BodyPart; return part == null ? string.Empty : part.GetBodyAsText(part.BodyEncoding); } }

        /// <summary>
        /// The charset of the body.
        /// </summary>
        public Encoding EmailBodyEncoding { get { var part = BodyPart; return part == null ? Encoding.UTF8 : part.BodyEncoding; } }

        /// <summary>
        /// The bytes of the body in its own charset.
        /// </summary>
        public byte[] Body { get { var part = BodyPart; return part == null ? new byte[0] : part.Body; } }
    }
}
