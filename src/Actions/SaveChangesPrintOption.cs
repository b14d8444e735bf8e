using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the options to use when saving a BarTender format just before printing it.
    /// </summary>
    [Serializable]
    public enum SaveChangesPrintOption
    {
        /// <summary>
        /// Save the entire BarTender format, preserving all data
        /// </summary>
        [XmlEnum()]
        All,
        /// <summary>
        /// Save only format data that can vary between prints of the same format, preserving the static portions of the format
        /// </summary>
        [XmlEnum()]
        DataSourceValues,
    }
}
