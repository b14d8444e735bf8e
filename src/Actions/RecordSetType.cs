using System;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the type of a record set
    /// </summary>
    [Serializable]
    public enum RecordSetType
    {
        /// <summary>
        /// the text file
        /// </summary>
        [XmlEnum("TextFile"),UserString("btTextFile")]
        TextFile,
        /// <summary>
        /// the ODBC
        /// </summary>
        [XmlEnum("ODBC"),UserString("btODBC")]
        ODBC,
        /// <summary>
        /// the SAPIDoc
        /// </summary>
        [XmlEnum("SAPIDoc"),UserString("btSAPIDoc")]
        SAPIDoc,
        /// <summary>
        /// the OLEDB
        /// </summary>
        [XmlEnum("OLEDB"),UserString("btOLEDB")]
        OLEDB,
        /// <summary>
        /// a variable name
        /// </summary>
        [XmlEnum("VariableName"),UserString("btVariableName")]
        VariableName
    }
}
