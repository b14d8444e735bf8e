using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the field by which to sort matching files
    /// </summary>
    [Serializable]
    public enum SortOrderField
    {
        /// <summary>
        /// the time when the matching file was created
        /// </summary>
        [XmlEnum()]
        CreationTime,
        /// <summary>
        /// the time when the matching file was last modified
        /// </summary>
        [XmlEnum()]
        LastModifiedTime,
        /// <summary>
        /// the name of the matching file
        /// </summary>
        [XmlEnum()]
        Name,
        /// <summary>
        /// the size of the matching file
        /// </summary>
        [XmlEnum()]
        Size
    }
}
