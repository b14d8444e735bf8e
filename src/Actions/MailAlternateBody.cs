/*
 * Holds the XML-serializable settings for one alternate body of a mail message and converts them
 * into a System.Net.Mail AlternateView. The constructor gives every property a starting value, so
 * a new instance already has a non-null Source and an empty linked-resource list. ToAlternateView
 * reads the body text from Source and applies the content type, charset, transfer encoding and
 * optional base URI. It then appends each linked resource, passing this body into each resource's
 * own conversion.
 */
using System;
using System.Collections.Generic;
using Seagull.Framework;
using System.ComponentModel;
using System.Net.Mail;
using Seagull.Framework.PropertiesCheck;
using Seagull.Framework.Serialization;
using System.Net.Mime;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("MailAlternateBody")]
    public class MailAlternateBody
    {
        /// <summary>
        /// Sets the scalar properties to the values their DefaultValue attributes declare, and
        /// gives Source and LinkedResources fresh instances so that ToAlternateView can use them
        /// without null checks.
        /// </summary>
        public void InitializeProperties_MailAlternateBody()
        {
            Source = new DataTarget();

            ContentType = MailContentType.TextPlain;
            BaseUri = string.Empty;
            ContentEncoding = ActionTextEncoding.WindowsDefault;
            TransferEncoding = TransferEncoding.Base64;
            LinkedResources = new List<MailLinkedResource>();
        }

         /// <summary>
         /// The body text is read from Source.Value, and Source is also handed to the content-type
         /// conversion.
         /// </summary>
         [XmlElement]
        public DataTarget Source { get; set; }

        [DefaultValue(MailContentType.TextPlain)]
        [XmlElement]
        public MailContentType ContentType { get; set; }

        [XmlAttribute]
        [DefaultValue("")]
        public string BaseUri { get; set; }

        [XmlAttribute]
        [DefaultValue(ActionTextEncoding.WindowsDefault)]
        public ActionTextEncoding ContentEncoding { get; set; }

        [DefaultValue(TransferEncoding.Base64)]
        [XmlAttribute]
        public TransferEncoding TransferEncoding { get; set; }

        [XmlArray("LinkedResources")]
        [XmlArrayItem("MailLinkedResource")]
        public List<MailLinkedResource> LinkedResources { get; set; }

        public MailAlternateBody()
        {
            InitializeProperties_MailAlternateBody();
        }

        internal AlternateView ToAlternateView()
        {
            // The charset is set before creation, so the text is encoded with the charset that
            // ContentEncoding declares.
            var systemContentType = ContentType.ToSystemContentType(Source);
            systemContentType.CharSet = ContentEncoding.ToSystemTextEncoding().WebName;
            var alternateView = AlternateView.CreateAlternateViewFromString(Source.Value, systemContentType);
            alternateView.TransferEncoding = TransferEncoding;
            // A blank or whitespace BaseUri leaves the view's base URI unset; any other value is
            // parsed by new Uri, which throws UriFormatException for a relative or malformed
            // string.
            if (!string.IsNullOrWhiteSpace(BaseUri))
                alternateView.BaseUri = new Uri(BaseUri);

            // LinkedResources must be non-null here, because a foreach over null throws
            // NullReferenceException.
            foreach (var linkedResource in LinkedResources)
            {
                alternateView.LinkedResources.Add(linkedResource.ToLinkedResource(this));
            }
            return alternateView;
        }
    }
}
