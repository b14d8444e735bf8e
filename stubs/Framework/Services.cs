// Stand-ins for small framework services: the service-wide value store behind GLOBAL: variables
// (Seagull.Framework.Services.Host), the service constants (Seagull.Framework.Services) and the
// stored password (Seagull.Framework.Encryption).
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Seagull.Framework.Services.Host
{
    /// <summary>
    /// One store for the whole process, shared by every integration.
    /// </summary>
    public static class WcfDomainCache
    {
        private static readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public static void SetValue(string name, object value)
        {
            _values[name] = value;
        }

        public static bool TryGetValue(string name, out object value)
        {
            return _values.TryGetValue(name, out value);
        }
    }
}

namespace Seagull.Framework.Services
{
    public static class ServiceConstants
    {
        public const int DefaultServicePort = 5150;
    }
}

namespace Seagull.Framework.Encryption
{
    /// <summary>
    /// A password kept in integration XML. There is no key here: the XML holds the text in
    /// Base64, which only keeps it from being read at a glance.
    /// </summary>
    [Serializable]
    public class EncryptedString : IXmlSerializable
    {
        public string Value { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            string text = reader.ReadElementContentAsString();
            Value = string.IsNullOrEmpty(text) ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(Convert.ToBase64String(Encoding.UTF8.GetBytes(Value ?? string.Empty)));
        }
    }
}
