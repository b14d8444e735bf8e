using System;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the content type of a mail attachment, alternate view or linked resource. The
    /// UserString of each member is its MIME type; Auto detects the type from the data.
    /// </summary>
    [Serializable]
    public enum MailContentType
    {
        [XmlEnum()]
        Auto,
        [XmlEnum()]
        [UserString("application/octet-stream")]
        ApplicationOctet,
        [XmlEnum()]
        [UserString("application/pdf")]
        ApplicationPdf,
        [XmlEnum()]
        [UserString("application/rtf")]
        ApplicationRtf,
        [XmlEnum()]
        [UserString("application/soap+xml")]
        ApplicationSoap,
        [XmlEnum()]
        [UserString("application/zip")]
        ApplicationZip,
        [XmlEnum()]
        [UserString("text/html")]
        TextHtml,
        [XmlEnum()]
        [UserString("text/plain")]
        TextPlain,
        [XmlEnum()]
        [UserString("text/richtext")]
        TextRichText,
        [XmlEnum()]
        [UserString("text/xml")]
        TextXml,
        [XmlEnum()]
        [UserString("image/gif")]
        ImageGif,
        [XmlEnum()]
        [UserString("image/jpeg")]
        ImageJpeg,
        [XmlEnum()]
        [UserString("image/tiff")]
        ImageTiff
    }
}
