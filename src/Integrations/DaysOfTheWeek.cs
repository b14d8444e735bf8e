using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the days of the week that can be used when scheduling an integartion to run on a schedule
    /// </summary>
    [Serializable]
    [Flags]
    public enum DaysOfTheWeek
    {
        /// <summary>
        /// Each day is one bit, so Monday | Friday stores as 34.
        /// </summary>
        [XmlEnum]
        Sunday = 1,
        [XmlEnum]
        Monday = 2,
        [XmlEnum]
        Tuesday = 4,
        [XmlEnum]
        Wednesday = 8,
        [XmlEnum]
        Thursday = 16,
        [XmlEnum]
        Friday = 32,
        [XmlEnum]
        Saturday = 64,
        /// <summary>
        /// 0xFF also sets bit 128; the seven days alone sum to 127.
        /// </summary>
        [XmlEnum]
        All = 0xFF
    }
}
