using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the location of a file path
    /// </summary>
    [Serializable]
    public enum SourceType
    {
        /// <summary>
        /// the file path is embedded in the Integration
        /// </summary>
        [XmlEnum()]
        Embedded,
        /// <summary>
        /// the file path is linked to an external file
        /// </summary>
        [XmlEnum()]
        Linked
    }
}
