using System;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the response format of an HTTP response via a WebRequest.
    /// </summary>
    [Serializable]
    public enum ResponseFormat
    {
        /// <summary>
        /// Each UserString text is the format's media type; attribute order makes no difference.
        /// </summary>
        [XmlEnum()]
        [UserString("application/json")]
        Json,
        [UserString("text/xml")]
        [XmlEnum()]
        Xml,
        [UserString("application/soap+xml")]
        [XmlEnum()]
        Soap,
        [UserString("text/plain")]
        [XmlEnum()]
        PlainText
    }
}
