/*
 * Serializable print message with its text as an XML element and ID, severity and category as XML
 * attributes; its string form is just the text.
 */
using System;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    [Serializable, XmlRoot("PrintMessage")]
    public class PrintMessage 
    {
        [XmlElement]
        public string Text { get; set; }
        [XmlAttribute]
        public int ID { get; set; }
        [XmlAttribute]
        public PrintMessageSeverity Severity { get; set; }
        [XmlAttribute]
        public string Category { get; set; }
        public override string ToString()
        {
            return this.Text;
        }

    }
}
