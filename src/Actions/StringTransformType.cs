using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the type of string transformation to be executed
    /// </summary>
    [Serializable]
    public enum StringTransformType
    {
        /// <summary>
        /// a Replace
        /// </summary>
        [XmlEnum()]
        Replace,
        /// <summary>
        /// an InsertBefore
        /// </summary>
        [XmlEnum()]
        InsertBefore,
        /// <summary>
        /// an InsertAfter
        /// </summary>
        [XmlEnum()]
        InsertAfter,
        /// <summary>
        /// a Delete
        /// </summary>
        [XmlEnum()]
        Delete,
        /// <summary>
        /// a DeleteEverythingBefore
        /// </summary>
        [XmlEnum()]
        DeleteEverythingBefore,
        /// <summary>
        /// a DeleteEverythingAfter
        /// </summary>
        [XmlEnum()]
        DeleteEverythingAfter,
        /// <summary>
        /// a Prepend
        /// </summary>
        [XmlEnum()]
        Prepend,
        /// <summary>
        /// an Append
        /// </summary>
        [XmlEnum()]
        Append
    }
}
