// Stand-in for the framework's XML serializer helpers (Seagull.Framework.Serialization), over
// System.Xml.Serialization. Objects are written with their run-time type.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Seagull.Framework.Serialization
{
    public static class Serializer
    {
        private static readonly ConcurrentDictionary<string, XmlSerializer> _serializers = new ConcurrentDictionary<string, XmlSerializer>();
        private static readonly XmlSerializerNamespaces _noNamespaces = CreateNoNamespaces();

        private static XmlSerializerNamespaces CreateNoNamespaces()
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            return namespaces;
        }

        // XmlSerializer instances made with a root attribute are not cached by the framework, so
        // they are kept here.
        private static XmlSerializer GetSerializer(Type type, string rootName)
        {
            return _serializers.GetOrAdd(type.AssemblyQualifiedName + "|" + rootName, key =>
                rootName == null ? new XmlSerializer(type) : new XmlSerializer(type, new XmlRootAttribute(rootName)));
        }

        public static T FromString<T>(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
                return (T)GetSerializer(typeof(T), null).Deserialize(reader);
        }

        public static string ToString(object value)
        {
            return ToString(value, null);
        }

        public static string ToString(object value, string rootTagName)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
            using (var writer = XmlWriter.Create(new StringWriter(builder), settings))
                GetSerializer(value.GetType(), rootTagName).Serialize(writer, value, _noNamespaces);
            return builder.ToString();
        }

        /// <summary>
        /// Writes the object as a child element of the writer's current element.
        /// </summary>
        public static void WriteObject(XmlWriter writer, object value)
        {
            WriteObject(writer, value, null);
        }

        public static void WriteObject(XmlWriter writer, object value, string elementName)
        {
            GetSerializer(value.GetType(), elementName).Serialize(writer, value, _noNamespaces);
        }

        /// <summary>
        /// Reads the current element as T and moves past it.
        /// </summary>
        public static T ReadObjectRoot<T>(XmlReader reader, string elementName)
        {
            reader.MoveToContent();
            return (T)GetSerializer(typeof(T), elementName).Deserialize(reader);
        }

        public static T ReadObject<T>(XmlReader reader)
        {
            reader.MoveToContent();
            return (T)GetSerializer(typeof(T), null).Deserialize(reader);
        }

        /// <summary>
        /// Finds a type by its simple or full name in the loaded assemblies.
        /// </summary>
        public static Type FindType(string typeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

                var type = types.FirstOrDefault(t => t.FullName == typeName) ?? types.FirstOrDefault(t => t.Name == typeName);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
