// Stand-in for the framework's serialization helpers (Seagull.Framework.Serialization): a string that
// survives XML whatever characters it holds.
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Seagull.Framework.Serialization
{
    [Serializable]
    public class SerializableString : IXmlSerializable
    {
        private const string EncodingAttribute = "Encoding";
        private const string Base64 = "Base64";

        public SerializableString()
        {
        }

        public SerializableString(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public static implicit operator SerializableString(string value)
        {
            return value == null ? null : new SerializableString(value);
        }

        public static implicit operator string(SerializableString value)
        {
            return value == null ? null : value.Value;
        }

        public override string ToString()
        {
            return Value ?? string.Empty;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the content of the current element and consumes the whole element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            bool isBase64 = reader.GetAttribute(EncodingAttribute) == Base64;
            string text = reader.ReadElementContentAsString();
            Value = isBase64 ? Encoding.Unicode.GetString(Convert.FromBase64String(text)) : text;
        }

        /// <summary>
        /// Writes the content of the current element. Text with characters that XML can't hold
        /// is written as Base64 of its UTF-16 code units.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            string text = Value ?? string.Empty;
            if (IsXmlText(text))
            {
                writer.WriteString(text);
            }
            else
            {
                writer.WriteAttributeString(EncodingAttribute, Base64);
                writer.WriteString(Convert.ToBase64String(Encoding.Unicode.GetBytes(text)));
            }
        }

        internal static bool IsXmlText(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                    continue;
                }
                if (!XmlConvert.IsXmlChar(c) || c == '\r')
                    return false;
            }
            return true;
        }
    }

    public static class SerializationExtensions
    {
        /// <summary>
        /// Turns a SerializableString into its string; other values are returned unchanged.
        /// </summary>
        public static object ToNonSerializableStringObject(this object value)
        {
            var serializableString = value as SerializableString;
            return serializableString != null ? serializableString.Value : value;
        }
    }
}
