using System;
using System.Linq;

namespace Seagull.Integrations
{
    /// <summary>
    /// The text that stands for an enum value where users or other programs see it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UserStringAttribute : Attribute
    {
        public UserStringAttribute(string userString)
        {
            UserString = userString;
        }

        public string UserString { get; private set; }
    }

    public static class UserStringExtension
    {
        /// <summary>
        /// The value's UserString, or its name when it has none.
        /// </summary>
        public static string ToUserString(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttributes(typeof(UserStringAttribute), false).Cast<UserStringAttribute>().FirstOrDefault();
            return attribute != null ? attribute.UserString : value.ToString();
        }
    }
}
