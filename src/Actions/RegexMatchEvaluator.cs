/*
 * Builds replacement text for regex matches by putting the static InsertText before or after the
 * match value, as the static Type selects; both are shared by all callers and must be set before
 * Insert runs.
 */
using System;
using System.Text.RegularExpressions;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Custom regex match evaluator used to insert text before or after regex matches.
    /// </summary>
    internal class RegexMatchEvaluator
    {
        public static string InsertText { get; set; }

        public static InsertType Type { get; set; }

        public static string Insert(Match matchResult)
        {
            if (Type == InsertType.InsertBefore)
            {
                return InsertText + matchResult.Value;
            }
            if (Type == InsertType.InsertAfter)
            {
                return matchResult.Value + InsertText;
            }
            // Any Type other than the two known values replaces the match with an empty string.
            return string.Empty;
        }

        public enum InsertType
        {
            InsertBefore = 0,
            InsertAfter = 1
        }
    }
}
