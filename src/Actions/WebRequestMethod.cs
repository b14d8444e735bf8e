using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the HTTP method to use when communicating via a WebRequest.
    /// </summary>
    [Serializable]
    public enum WebRequestMethod
    {
        /// <summary>
        /// Member names match the HTTP method tokens and are stored in XML unchanged.
        /// </summary>
        [XmlEnum()]
        GET,
        [XmlEnum()]
        HEAD,
        [XmlEnum()]
        POST,
        [XmlEnum()]
        PUT,
        [XmlEnum()]
        DELETE
    }
}
