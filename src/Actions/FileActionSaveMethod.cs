using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// How Save File writes to a file that may already exist.
    /// </summary>
    [Serializable]
    public enum FileActionSaveMethod
    {
        /// <summary>
        /// the data is added to the end of the file
        /// </summary>
        [XmlEnum()]
        Append,
        /// <summary>
        /// the file is replaced
        /// </summary>
        [XmlEnum()]
        Overwrite,
        /// <summary>
        /// an existing file is kept and the data saved as "name(N).ext"
        /// </summary>
        [XmlEnum()]
        SerializedSuffix,
        /// <summary>
        /// an existing file is kept and the data saved under a time-stamped name
        /// </summary>
        [XmlEnum()]
        Timestamp,
        /// <summary>
        /// the save fails when the file exists
        /// </summary>
        [XmlEnum()]
        Failed
    }
}
