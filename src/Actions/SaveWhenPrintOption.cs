using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the options to use when deciding if a BarTender format should be saved just before printing it.
    /// </summary>
    [Serializable]
    public enum SaveWhenPrintOption
    {
        /// <summary>
        /// Always save the format
        /// </summary>
        [XmlEnum()]
        Always,
        /// <summary>
        /// Save the format only if it has been serialized
        /// </summary>
        [XmlEnum()]
        IfSerialized,
        /// <summary>
        /// Save the format only if it is modified
        /// </summary>
        [XmlEnum()]
        IfModified
    }
}
