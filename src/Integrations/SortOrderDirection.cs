using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents a sort order direction
    /// </summary>
    [Serializable]
    public enum SortOrderDirection
    {
        /// <summary>
        /// the files should be sorted in ascending order 
        /// </summary>
        [XmlEnum()]
        Ascending,
        /// <summary>
        /// the files should be sorted in descending order 
        /// </summary>
        [XmlEnum()]
        Descending
    }
}
