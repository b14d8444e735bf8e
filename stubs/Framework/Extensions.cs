// Stand-in for the framework's extension methods (Seagull.Framework.Extensions) that the library calls.
using System;
using System.Configuration;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

namespace Seagull.Framework.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's message followed by the messages of its inner exceptions.
        /// </summary>
        public static string FlattenMessage(this Exception exception)
        {
            var builder = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                var aggregate = current as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Count > 1)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                        Append(builder, inner.FlattenMessage());
                    break;
                }
                if (aggregate == null || current.InnerException == null)
                    Append(builder, current.Message);
            }
            return builder.ToString();
        }

        private static void Append(StringBuilder builder, string message)
        {
            if (string.IsNullOrEmpty(message) || builder.ToString().Contains(message))
                return;
            if (builder.Length > 0)
                builder.Append(' ');
            builder.Append(message);
        }

        /// <summary>
        /// True when the file could not be opened because another process holds it.
        /// </summary>
        public static bool IsFileLockedOut(this IOException exception)
        {
            int code = exception.HResult & 0xFFFF;
            return code == 32 || code == 33 || exception.Message.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static class AppConfigExtensions
    {
        /// <summary>
        /// The appSettings value of the key, converted to T, or the default when it is not set.
        /// </summary>
        public static T Get<T>(string key, T defaultValue)
        {
            string text = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(text))
                return defaultValue;
            var converter = TypeDescriptor.GetConverter(typeof(T));
            return (T)converter.ConvertFromInvariantString(text);
        }
    }

    public static class XmlNodeExtensions
    {
        public static string ValueString(this XmlNode node)
        {
            return node == null ? null : node.InnerText;
        }

        public static T GetAttributeValue<T>(this XmlNode node, string name, string cultureName)
        {
            var attribute = node.Attributes == null ? null : node.Attributes[name];
            if (attribute == null)
                return default(T);
            var converter = TypeDescriptor.GetConverter(typeof(T));
            return (T)converter.ConvertFromString(null, CultureInfo.GetCultureInfo(cultureName), attribute.Value);
        }
    }

    public static class ObjectExtensions
    {
        public static T DeepClone<T>(this T source)
        {
            if (source == null)
                return default(T);
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
