using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// This enum represents the syntax to use when searching for text in a StringTransform. 
    /// </summary>
    [Serializable]
    public enum StringTransformSearchSyntax
    {
        /// <summary>
        /// The search query is processed as literal text
        /// </summary>
        [XmlEnum("Literal")]
        Literal,
        /// <summary>
        /// The search query is processed using wildcards (* and ?).  Wildcards are not supported in the replace text.
        /// </summary>
        [XmlEnum("Wildcards")]
        Wildcards,
        /// <summary>
        /// The search query is processed as a regular expression
        /// </summary>
        [XmlEnum("RegularExpression")]
        RegularExpression
    }
}
