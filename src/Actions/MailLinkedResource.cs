/*
 * Describes one embedded resource of an alternate mail body, such as an inline image, as settings
 * that can be saved to XML. ToLinkedResource turns it into a System.Net.Mail LinkedResource: the
 * bytes come from Source, the content type is built from ContentType and Source, and the content
 * link is resolved against the parent body's base URI by GetLegalUri.
 */
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Data.Core;
using Seagull.Framework.EncryptedPasswordUtility;
using Seagull.Integrations.Properties;
using OpenPop.Mime.Traverse;
using OpenPop.Mime;
using OpenPop.Pop3;
using SmtpClient = System.Net.Mail.SmtpClient;

namespace Seagull.Integrations.Actions
{
    #region MailLinkedResource class
    [Serializable]
    [XmlRoot("MailLinkedResource")]
    public class MailLinkedResource
    {
        #region Constructors
        public MailLinkedResource()
        {
            InitializeProperties_MailLinkedResource();
        }
        #endregion

        #region Instance Methods
        /// <summary>
        /// The whole of Source.ValueBytes is copied into a memory stream, so the resource is held
        /// in memory in full. The parent body is passed through only so that a relative
        /// ContentLinkUri can be resolved.
        /// </summary>
        internal LinkedResource ToLinkedResource(MailAlternateBody parentAlternateBody)
        {
            var linkedResource = new LinkedResource(new System.IO.MemoryStream(Source.ValueBytes), MailContentTypeExtension.ToSystemContentType(ContentType, Source))
            {
                ContentLink = GetLegalUri(parentAlternateBody),
                ContentId = ContentId
            };
            return linkedResource;
        }

        internal Uri GetLegalUri(MailAlternateBody parentAlternateBody)
        {
            try
            {
                return new Uri(ContentLinkUri);
            }
            catch
            {
                return new Uri(new Uri(parentAlternateBody.BaseUri), ContentLinkUri);
            }
        }

        public void InitializeProperties_MailLinkedResource()
        {
            // By default the source is a file, read as bytes: ToLinkedResource sends ValueBytes,
            // which a file gives only in Binary mode.
            Source = new DataTarget()
                {
                    DataSystem = new FileDataSystem() { Encoding = ActionTextEncoding.Binary }
                };
            ContentType = MailContentType.TextPlain;
            ContentLinkUri = String.Empty;
            ContentId = String.Empty;
        }
        #endregion /* Instance Methods */

        #region Instance Properties
        [XmlElement]
        public DataTarget Source { get; set; }

        [XmlElement]
        [DefaultValue(MailContentType.TextPlain)]
        public MailContentType ContentType { get; set; }

        [XmlElement]
        [DefaultValue("")]
        public string ContentLinkUri { get; set; }

        [XmlElement]
        [DefaultValue("")]
        public string ContentId { get; set; }
        #endregion /* Instance Properties */
    }
    #endregion /* MailLinkedResource class */
}
