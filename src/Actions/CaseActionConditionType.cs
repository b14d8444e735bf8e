using System;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// The kind of condition a Case tests the Select Case value with.
    /// </summary>
    [Serializable]
    public enum CaseActionConditionType
    {
        /// <summary>
        /// No test: the default case.
        /// </summary>
        None,
        Equals,
        InBetween,
        IsAnyOf
    }
}
