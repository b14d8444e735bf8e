// Stands in for the Seagull.Framework string extension that the web request trigger calls
// (GetUrlPathPrefix). Its name says what it does.
using System.Linq;

namespace Seagull.Framework.Extensions
{
    public static class WebStringExtensions
    {
        /// <summary>Returns the string without any whitespace characters.</summary>
        public static string RemoveWhitespace(this string value)
        {
            return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
