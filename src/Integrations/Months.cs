using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the months of the year that can be used when scheduling an integartion to run on a schedule
    /// </summary>
    [Serializable]
    [Flags]
    public enum Months
    {
        /// <summary>
        /// Each month is one bit, January lowest, so March | June stores as 36.
        /// </summary>
        [XmlEnum]
        January = 1,
        [XmlEnum]
        February = 2,
        [XmlEnum]
        March = 4,
        [XmlEnum]
        April = 8,
        [XmlEnum]
        May = 16,
        [XmlEnum]
        June = 32,
        [XmlEnum]
        July = 64,
        [XmlEnum]
        August = 128,
        [XmlEnum]
        September = 256,
        [XmlEnum]
        October = 512,
        [XmlEnum]
        November = 1024,
        [XmlEnum]
        December = 2048,
        /// <summary>
        /// 0xFFF (4095) is exactly the twelve month bits, January through December.
        /// </summary>
        [XmlEnum]
        AllMonths = 0xFFF
    }
}
