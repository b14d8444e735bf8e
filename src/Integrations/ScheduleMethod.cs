using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the methods used to schedule an integration
    /// </summary>
    [Serializable]
    public enum ScheduleMethod
    {
        /// <summary>
        /// As soon as possible
        /// </summary>
        [XmlEnum]
        Immediately,
        /// <summary>
        /// Every day, or specified time frame in days
        /// </summary>
        [XmlEnum]
        Daily,
        /// <summary>
        /// Once a month, or specified time frame in months
        /// </summary>
        [XmlEnum]
        Monthly,
        /// <summary>
        /// Monthly day of the week, i.e. The third Tuesday of every month, or specified time frame in months
        /// </summary>
        [XmlEnum]
        MonthlyDayOfWeek,
        /// <summary>
        /// As soon as an Action Runner is available. Only available when running Director in CommandLine mode.
        /// </summary>
        [XmlEnum]
        OneTime,
        /// <summary>
        /// Once a week on the specified day(s) of the week, or specified time frame in weeks
        /// </summary>
        [XmlEnum]
        Weekly
    }
}
