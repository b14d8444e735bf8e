// Stand-in for the framework's text-unescaping extensions (Seagull.Framework.Extensions), used by Search and
// Replace on the texts the user types: UnescapeHexCharacters turns \xNN into the character with that code and
// leaves every other backslash sequence (such as the wildcard escapes \* \? \\) as typed; Unescape reads the
// escapes of .NET regular expressions (\r \n \t \xNN \uNNNN ...).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Seagull.Framework.Extensions
{
    public static class TextEscapeExtensions
    {
        public static string UnescapeHexCharacters(this string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
            {
                return text;
            }
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int code;
                if (text[i] == '\\' && i + 3 < text.Length && text[i + 1] == 'x'
                    && int.TryParse(text.Substring(i + 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    result.Append((char)code);
                    i += 3;
                    continue;
                }
                result.Append(text[i]);
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    result.Append(text[++i]);
                }
            }
            return result.ToString();
        }

        public static string Unescape(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Unescape(text);
        }
    }
}
