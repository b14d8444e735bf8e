using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents an action to take on a matching file
    /// </summary>
    [Serializable]
    public enum FileAction
    {
        /// <summary>
        /// take no action on the file
        /// </summary>
        [XmlEnum()]
        None,
        /// <summary>
        /// rename the matching file
        /// </summary>
        [XmlEnum()]
        Rename,
        /// <summary>
        /// delete the matching file
        /// </summary>
        [XmlEnum()]
        Delete,
        /// <summary>
        /// move the matching file
        /// </summary>
        [XmlEnum()]
        Move
    }
}
