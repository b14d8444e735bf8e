/*
 * Holds the result part of an action response: a property dictionary whose entries are named
 * Property, and a list of print job messages. Both collections are created in the constructor.
 * Each of the two ShouldSerialize methods leaves out its collection when it is empty, so a result
 * with nothing in it serializes to a bare element. ToXml and FromXML go through the framework
 * Serializer.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("ActionResult")]
    public class ActionResult
    {
        public ActionResult()
        {
            PropertiesDictionary = new VariableDictionary("Property");
            PrintJobMessages = new List<PrintMessage>();
        }

        [XmlElement("Properties")]
        public VariableDictionary PropertiesDictionary { get; set; }

        /// <summary>
        /// Exposes the same PropertiesDictionary instance as dynamic, so member access is resolved
        /// at run time.
        /// </summary>
        public dynamic Properties => PropertiesDictionary;

        /// <summary>
        /// The container and each item share the name PrintJobMessages, so every message element is
        /// nested inside an element with the same tag.
        /// </summary>
        [XmlArrayItem("PrintJobMessages")]
        [XmlArray("PrintJobMessages")]
        public List<PrintMessage> PrintJobMessages { get; set; }

        public string ToXml()
        {
            return Seagull.Framework.Serialization.Serializer.ToString(this);
        }
        public static ActionResult FromXML(string xml)
        {
            // Null and empty strings are refused here rather than being passed to the serializer.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }

            return Framework.Serialization.Serializer.FromString<ActionResult>(xml);
        }

        public bool ShouldSerializePropertiesDictionary()
        {
            return PropertiesDictionary.Count >= 1;
        }

        public bool ShouldSerializePrintJobMessages()
        {
            return PrintJobMessages.Count >= 1;
        }
    }
}
