using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Specifies the result of the print action that was run
    /// </summary>
    [Serializable]
    public enum PrintActionResult
    {
        /// <summary>
        /// Stored under member names, so renaming a member stops saved XML from reading back.
        /// </summary>
        [XmlEnum]
        Created,
        [XmlEnum]
        Submitted,
        [XmlEnum]
        Printing,
        [XmlEnum]
        Success,
        [XmlEnum]
        Failure,
        [XmlEnum]
        Timeout,
        [XmlEnum]
        Canceled
    }
}
