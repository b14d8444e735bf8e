using System;
using System.Text;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// One candidate match of a literal or wildcard search: the part of the search text still to be
    /// matched, and where in the source the candidate began and last consumed a character.
    /// </summary>
    public class StringTransformToken
    {
        public StringTransformToken(string searchText, int startIndex)
        {
            SearchText = new StringBuilder(searchText);
            StartIndex = startIndex;
            EndIndex = startIndex;
        }

        /// <summary>
        /// Copies a candidate, with its own copy of the remaining search text.
        /// </summary>
        public StringTransformToken(StringTransformToken token)
        {
            SearchText = new StringBuilder(token.SearchText.ToString());
            StartIndex = token.StartIndex;
            EndIndex = token.EndIndex;
        }

        /// <summary>
        /// The search text still to be matched, consumed from the front.
        /// </summary>
        public StringBuilder SearchText { get; set; }

        /// <summary>
        /// The source position where the candidate began.
        /// </summary>
        public int StartIndex { get; private set; }

        /// <summary>
        /// The source position after the last ordinary character the candidate consumed.
        /// </summary>
        public int EndIndex { get; set; }

        /// <summary>
        /// Two candidates are the same when they began at the same position and have the same search text left.
        /// </summary>
        public override bool Equals(object obj)
        {
            StringTransformToken token = obj as StringTransformToken;
            return token != null && token.StartIndex == StartIndex && token.SearchText.ToString() == SearchText.ToString();
        }

        public override int GetHashCode()
        {
            return StartIndex ^ SearchText.ToString().GetHashCode();
        }
    }
}
