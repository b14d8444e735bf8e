/*
 * Lists when an action runs; both condition members persist under their XmlEnum names instead of
 * member names.
 */
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    /// <summary>
    /// When an action runs.
    /// </summary>
    public enum ActionRunType
    {
        Always,
        Never,
        [XmlEnum("UseConditionVariable")]
        UseSingleLineCondition,
        [XmlEnum("UseConditionExpression")]
        UseMultiLineCondition
    }
}
