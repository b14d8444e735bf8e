using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the file operation that is being performed
    /// </summary>
    [Serializable]
    public enum FileOperation
    {
        /// <summary>
        /// one file is being replaced with another
        /// </summary>
        [XmlEnum()]
        Replace,
        /// <summary>
        /// a file matches the specified characteristics of the file trigger
        /// </summary>
        [XmlEnum()]
        Serialize,
        /// <summary>
        /// a file is being modified
        /// </summary>
        [XmlEnum()]
        Timestamp
    }
}
