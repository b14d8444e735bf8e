/*
 * A string-to-string dictionary that reads and writes itself as XML, so the standard XmlSerializer
 * can handle it. WriteXml emits one "Field" element per entry, with the key in a Name attribute
 * and the value as text. ReadXml parses that same shape back into entries through Add.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Permissions;

namespace Seagull.Integrations
{
    // implements IXmlSerializable to allow dictionary to be serialized by the standard
    // .NET xml serializer.
    [Serializable]
    public class SerializableStringDictionary : Dictionary<string, string>, IXmlSerializable
    {
        public SerializableStringDictionary() : base()
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();

            // A self-closing wrapper holds no fields, so the reader just steps past it.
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
                    // A missing Name attribute becomes the empty key; a second unnamed or repeated
                    // key makes Add throw.
                    string key = reader.GetAttribute("Name");
                    if (key == null)
                    {
                        key = string.Empty;
                    }

                    // This must be checked before ReadStartElement moves past the element; an
                    // empty field has no end tag to read.
                    bool isEmptyField = reader.IsEmptyElement;
                    reader.ReadStartElement();
                    string value = isEmptyField ? string.Empty : reader.ReadContentAsString();

                    if (value != null)
                    {
                        if (!isEmptyField)
                        {
                            reader.ReadEndElement();
                        }

                        Add(key, value);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    // A non-start node here is the wrapper's end tag; consuming it leaves the
                    // reader on the next sibling.
                    reader.Read();
                    return;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            if (Count > 0)
            {
                foreach (KeyValuePair<string, string> kvp in this)
                {
                    // Null values are skipped, so those keys are missing after a round trip.
                    if (kvp.Value != null)
                    {
                        writer.WriteStartElement("Field");
                        writer.WriteAttributeString("Name", kvp.Key);
                        writer.WriteString(kvp.Value);
                        writer.WriteEndElement();
                    }
                }
            }
        }
    }
}
