using System;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the source of the email contents to forward to the action(s)
    /// </summary>
    [Serializable]
    public enum MailContentSource
    {
        /// <summary>
        /// Body is 0, the value an unset field defaults to.
        /// </summary>
        [XmlEnum()]
        Body,
        [XmlEnum()]
        Attachments
    }
}
