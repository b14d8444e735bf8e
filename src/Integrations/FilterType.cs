using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the method of file name pattern matching
    /// </summary>
    [Serializable]
    public enum FilterType
    {
        /// <summary>
        /// wildcard syntax using unix file name matching patterns such as '?' or '*'
        /// </summary>
        [XmlEnum()]
        Wildcard,
        /// <summary>
        /// regular expression syntax, as defined in the class RegEx
        /// </summary>
        [XmlEnum()]
        RegularExpression
    }
}
