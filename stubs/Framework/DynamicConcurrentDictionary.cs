// Stand-in for the framework's dynamic dictionary (Seagull.Framework.Collections): a thread-safe
// name/value store with dynamic member access, %name% substitution, merging and an XML form.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;

namespace Seagull.Framework.Collections
{
    [Serializable]
    public class DynamicConcurrentDictionary : DynamicObject, IXmlSerializable
    {
        private static readonly Regex _variableReference = new Regex(@"%([^%\r\n]+)%", RegexOptions.Compiled);
        private string _itemXmlTagName = "Variable";

        public DynamicConcurrentDictionary()
        {
            Dictionary = new ConcurrentDictionary<string, object>();
        }

        public DynamicConcurrentDictionary(string itemXmlTagName) : this()
        {
            _itemXmlTagName = itemXmlTagName;
        }

        [XmlIgnore]
        public ConcurrentDictionary<string, object> Dictionary { get; set; }

        [XmlIgnore]
        public int Count { get { return Dictionary.Count; } }

        [XmlIgnore]
        public virtual object this[string name]
        {
            get
            {
                object value;
                return TryGetValue(name, out value) ? value : null;
            }
            set { Dictionary[name] = value; }
        }

        public virtual bool TryGetValue(string name, out object value)
        {
            return Dictionary.TryGetValue(name, out value);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = this[Convert.ToString(indexes[0])];
            return true;
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            this[Convert.ToString(indexes[0])] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return Dictionary.Keys;
        }

        /// <summary>
        /// Adds the value, replacing any value already stored under the name.
        /// </summary>
        public void Add(string name, object value)
        {
            this[name] = value;
        }

        public bool Contains(string name)
        {
            return Dictionary.ContainsKey(name);
        }

        public void Remove(string name)
        {
            object value;
            Dictionary.TryRemove(name, out value);
        }

        public void CopyFrom(IDictionary<string, object> values)
        {
            foreach (var pair in values)
                Dictionary[pair.Key] = pair.Value;
        }

        public void CopyFrom(DynamicConcurrentDictionary values)
        {
            MergeFrom(values);
        }

        /// <summary>
        /// Copies every value of the source, replacing values of the same name.
        /// </summary>
        public void MergeFrom(DynamicConcurrentDictionary source)
        {
            if (source == null)
                return;
            foreach (var pair in source.Dictionary)
                Dictionary[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Copies only the values of the source that differ from the same names in compareWith.
        /// </summary>
        public void MergeFrom(DynamicConcurrentDictionary source, DynamicConcurrentDictionary compareWith)
        {
            if (source == null)
                return;
            if (compareWith == null)
            {
                MergeFrom(source);
                return;
            }
            foreach (var pair in source.Dictionary)
            {
                object oldValue;
                if (!compareWith.Dictionary.TryGetValue(pair.Key, out oldValue) || !Equals(oldValue, pair.Value))
                    Dictionary[pair.Key] = pair.Value;
            }
        }

        protected static object GetDefault(Type type)
        {
            return type != null && type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Replaces each %name% whose name has a value. Other text is left as it is.
        /// </summary>
        public virtual string Substitute(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('%') < 0)
                return text;

            return _variableReference.Replace(text, match =>
            {
                object value;
                return TryGetValue(match.Groups[1].Value, out value) ? ConvertToMessageString(value) : match.Value;
            });
        }

        /// <summary>
        /// One pass of substitution, as Substitute(text).
        /// </summary>
        public string Substitute(string text, bool onePassOnly)
        {
            return Substitute(text);
        }

        /// <summary>
        /// A text that is a single %name% gives that variable's value as it is stored (a record
        /// set stays a record set); any other text gives its substituted string.
        /// </summary>
        public virtual object SubstituteToObjectValue(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                var match = _variableReference.Match(text);
                object value;
                if (match.Success && match.Index == 0 && match.Length == text.Length && TryGetValue(match.Groups[1].Value, out value))
                    return value;
            }
            return Substitute(text);
        }

        public static string ConvertToMessageString(object value)
        {
            if (value == null)
                return string.Empty;
            if (value is string)
                return (string)value;
            if (value is byte[])
                return Encoding.Default.GetString((byte[])value);
            if (value is IFormattable)
                return ((IFormattable)value).ToString(null, CultureInfo.CurrentCulture);
            return value.ToString();
        }

        public static bool HasUnresolvedVariables(object text)
        {
            string value = text.ToNonSerializableStringObject() as string;
            return !string.IsNullOrEmpty(value) && _variableReference.IsMatch(value);
        }

        public static bool IsReferencingVariable(string text, string name)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf("%" + name + "%", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region XML

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var pair in Dictionary)
            {
                object value = pair.Value.ToNonSerializableStringObject();
                writer.WriteStartElement(_itemXmlTagName);
                writer.WriteAttributeString("Name", pair.Key);

                if (value == null || value is string)
                {
                    new SerializableString((string)value).WriteXml(writer);
                }
                else if (value is IConvertible)
                {
                    writer.WriteAttributeString("Type", value.GetType().FullName);
                    writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    string xml = TrySerialize(value);
                    if (xml != null)
                    {
                        writer.WriteAttributeString("Type", value.GetType().AssemblyQualifiedName);
                        writer.WriteRaw(xml);
                    }
                    else
                    {
                        // A value that XML can't hold (a socket, a stream) is kept by its text.
                        new SerializableString(ConvertToMessageString(value)).WriteXml(writer);
                    }
                }
                writer.WriteEndElement();
            }
        }

        private static string TrySerialize(object value)
        {
            try
            {
                var builder = new StringBuilder();
                var settings = new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
                var namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty);
                using (var writer = XmlWriter.Create(new StringWriter(builder), settings))
                    new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
                return builder.ToString();
            }
            catch
            {
                return null;
            }
        }

        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                // A dictionary made by the serializer takes its item element name from the XML.
                _itemXmlTagName = reader.LocalName;
                string name = reader.GetAttribute("Name");
                string typeName = reader.GetAttribute("Type");
                object value;

                Type type = typeName == null ? null : Type.GetType(typeName) ?? Serializer.FindType(typeName);
                if (type == null)
                {
                    var text = new SerializableString();
                    text.ReadXml(reader);
                    value = text.Value;
                }
                else if (typeof(IConvertible).IsAssignableFrom(type))
                {
                    string text = reader.ReadElementContentAsString();
                    value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                else if (reader.IsEmptyElement)
                {
                    reader.Read();
                    value = null;
                }
                else
                {
                    reader.ReadStartElement();
                    reader.MoveToContent();
                    value = new XmlSerializer(type).Deserialize(reader);
                    reader.MoveToContent();
                    reader.ReadEndElement();
                }

                if (name != null)
                    Dictionary[name] = value;
            }
            reader.ReadEndElement();
        }

        #endregion
    }

    public static class VariableStringExtensions
    {
        public static bool HasUnresolvedVariables(this string text)
        {
            return DynamicConcurrentDictionary.HasUnresolvedVariables(text);
        }
    }
}
