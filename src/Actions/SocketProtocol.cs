using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the protocol to use when communicating via a Socket.
    /// </summary>
    [Serializable]
    public enum SocketProtocol
    {
        /// <summary>
        /// The TCP
        /// </summary>
        [XmlEnum()]
        Tcp = 6,
        /// <summary>
        /// The UDP
        /// </summary>
        [XmlEnum()]
        Udp = 17,
    }
}
