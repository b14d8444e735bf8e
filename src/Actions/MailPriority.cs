using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the priority of a sent e-mail. The values equal those of
    /// System.Net.Mail.MailPriority, to which ToSystemMailPriority casts them.
    /// </summary>
    [Serializable]
    public enum MailPriority
    {
        [XmlEnum()]
        Normal = 0,
        [XmlEnum()]
        Low = 1,
        [XmlEnum()]
        High = 2
    }
}
