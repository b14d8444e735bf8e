using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the serialization format of a Message Queuing (MSMQ) queue message used by an Integration
    /// </summary>
    [Serializable]
    public enum QueueMessageFormat
    {
        /// <summary>
        /// Explicit XML names keep stored values stable even if members are renamed.
        /// </summary>
        [XmlEnum("XML")]
    XML,
    [XmlEnum("Text")]
    Text
    }
}
