using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the cardinal weeks of the month that can be used when scheduling an integartion to run on a schedule
    /// </summary>
    [Serializable]
    [Flags]
    public enum WeeksOfTheMonth
    {
        [XmlEnum]
        First = 1,
        [XmlEnum]
        Second = 2,
        [XmlEnum]
        Third = 4,
        [XmlEnum]
        Fourth = 8,
        [XmlEnum]
        Fifth = 16,
        [XmlEnum]
        Sixth = 32,
        /// <summary>
        /// All is 0x3F (63), covering First through Sixth.
        /// </summary>
        [XmlEnum]
        All = 0x3F,
        /// <summary>
        /// Last is bit 64, outside All, so All | Last gives 127.
        /// </summary>
        [XmlEnum]
        Last = 0x40
    }
}
