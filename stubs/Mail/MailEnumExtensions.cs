// Stand-in for the framework's enum check (Seagull.Framework.Extensions.ThrowIfNotDefined) that
// the mail priority conversion calls.
using System;

namespace Seagull.Framework.Extensions
{
    public static class MailEnumExtensions
    {
        /// <summary>
        /// Throws ArgumentOutOfRangeException unless the value is a defined member of its enum.
        /// </summary>
        public static void ThrowIfNotDefined<T>(this T value) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), value))
                throw new ArgumentOutOfRangeException("value", value, "Undefined " + typeof(T).Name + " value.");
        }
    }
}
