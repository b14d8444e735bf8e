/*
 * Stores named SerializableString values and reads and writes them as a flat list of Field
 * elements, each carrying a Name attribute. ReadXml consumes the wrapper element's children until
 * it reaches the closing tag. WriteXml emits only the children and leaves the wrapper element to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using Seagull.Framework.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    public class SerializableBinaryStringDictionary : Dictionary<string, SerializableString>, IXmlSerializable
    {
        #region IXmlSerializable

        /// <summary>
        /// Do not use this method.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads an object that is serialized in XML format.
        /// </summary>
        /// <param name="reader">The XmlReader.</param>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            // A self-closing wrapper has no children, so the reader is moved past it and the
            // dictionary is left unchanged.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string name = reader.GetAttribute("Name");
                    // A Field without a Name is stored under the empty key, and a repeated name
                    // makes Dictionary.Add throw.
                    if (name == null) { name = String.Empty; }
                    SerializableString value = new SerializableString();
                    value.ReadXml(reader);
                    this.Add(name, value);
                }
                else
                {
                    // Any node that is not a start element is taken as the wrapper's end tag;
                    // consuming it leaves the reader on the next sibling.
                    reader.Read();
                    return;
                }
            }
        }

        /// <summary>
        /// Serializes this instance to XML.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        public void WriteXml(XmlWriter writer)
        {
            if (this.Count > 0)
            {
                foreach (var field in this)
                {
                    // Entries with an empty key are skipped, so they are lost on a write-read
                    // round trip.
                    if (!string.IsNullOrEmpty(field.Key))
                    {
                        writer.WriteStartElement("Field");
                        writer.WriteAttributeString("Name", field.Key);
                        // An empty value still writes its Field element with only the Name
                        // attribute.
                        if (!string.IsNullOrEmpty((string)field.Value))
                        {
                            field.Value.WriteXml(writer);
                        }
                        writer.WriteEndElement();
                    }
                }
            }
        }

        #endregion
    }
}
