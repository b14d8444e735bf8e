using System;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the method of file detection used by a file trigger integration
    /// </summary>
    [Serializable]
    public enum DetectionMethod
    {
        [XmlEnum()]
        Notification = 1,
        [XmlEnum()]
        Polling = 2,
        /// <summary>
        /// 3 equals Notification | Polling (1 | 2), though this enum is not marked Flags.
        /// </summary>
        [XmlEnum()]
        NotificationPolling = 3
    }
}
