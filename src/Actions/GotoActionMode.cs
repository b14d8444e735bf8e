using System;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// What a Go To action jumps to. The names are persisted in the Mode attribute.
    /// </summary>
    [Serializable]
    public enum GotoActionMode
    {
        /// <summary>
        /// The action named by TargetActionName.
        /// </summary>
        SpecifyTargetAction,
        /// <summary>
        /// Ends the enclosing group.
        /// </summary>
        Break,
        /// <summary>
        /// Ends the current pass of the enclosing group.
        /// </summary>
        Continue,
        /// <summary>
        /// The case of the enclosing Select Case named by TargetSelectCaseCondition.
        /// </summary>
        SpecifySelectCase
    }
}
