using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the credential type to use when communicating via a WebRequest.
    /// </summary>
    [Serializable]
    public enum WebRequestAuthenticationType
    {
        /// <summary>
        /// Anonymous is 0, the value an unset field defaults to.
        /// </summary>
        [XmlEnum()]
        Anonymous,
        [XmlEnum()]
        Basic,
        [XmlEnum()]
        Windows
    }
}
