// Stand-in for Seagull.Framework.Utility.CharacterAssistantConverter, the label engine's
// converter between control characters and the "character assistant" tokens it reads in data.
// Only the escaping direction is called: it makes control characters in data legal in XML.
using System.Linq;
using System.Text;

namespace Seagull.Framework.Utility
{
    public static class CharacterAssistantConverter
    {
        /// <summary>
        /// Replaces each control character below 0x20 that is not in charactersToKeep with a token:
        /// &lt;#0x01&gt; when hexadecimal is set, &lt;#1&gt; otherwise. "a\u0001b" gives "a&lt;#0x01&gt;b".
        /// </summary>
        public static string EscapeControlChars(string text, char[] charactersToKeep, bool hexadecimal)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var escaped = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c < ' ' && (charactersToKeep == null || !charactersToKeep.Contains(c)))
                {
                    escaped.AppendFormat(hexadecimal ? "<#0x{0:X2}>" : "<#{0}>", (int)c);
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }
}
