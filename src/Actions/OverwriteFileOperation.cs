using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// What a file action does when its destination file already exists.
    /// </summary>
    [Serializable]
    public enum OverwriteFileOperation
    {
        /// <summary>
        /// the action fails
        /// </summary>
        [XmlEnum()]
        Failed,
        /// <summary>
        /// the existing file is replaced
        /// </summary>
        [XmlEnum()]
        Replace,
        /// <summary>
        /// a serial number is added to the new name, "name(N).ext"
        /// </summary>
        [XmlEnum()]
        Serialize,
        /// <summary>
        /// a time stamp is added to the new name
        /// </summary>
        [XmlEnum()]
        Timestamp
    }
}
