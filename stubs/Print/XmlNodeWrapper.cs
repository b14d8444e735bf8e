// Stand-in for Seagull.Framework.XML.XmlNodeWrapper, a helper of the maker's framework that reads
// typed values out of an XML node. Only the members the legacy command-options converter calls.
using System.Xml;

namespace Seagull.Framework.XML
{
    public class XmlNodeWrapper
    {
        public XmlNodeWrapper(XmlNode node)
        {
            XmlNode = node;
        }

        public XmlNode XmlNode { get; private set; }

        /// <summary>
        /// The node at the XPath below this one, such as "StartupCommand/Properties", or null.
        /// </summary>
        public XmlNodeWrapper this[string xpath]
        {
            get
            {
                XmlNode child = XmlNode.SelectSingleNode(xpath);
                return child == null ? null : new XmlNodeWrapper(child);
            }
        }

        public bool HasChild(string name)
        {
            return XmlNode.SelectSingleNode(name) != null;
        }

        public static explicit operator string(XmlNodeWrapper wrapper)
        {
            return wrapper == null ? null : wrapper.XmlNode.InnerText;
        }

        /// <summary>
        /// A missing or empty node reads as 0.
        /// </summary>
        public static explicit operator int(XmlNodeWrapper wrapper)
        {
            string text = ((string)wrapper ?? string.Empty).Trim();
            return text.Length == 0 ? 0 : int.Parse(text);
        }

        /// <summary>
        /// "true"/"false" in any case, or a number that is true when not 0. A missing or empty
        /// node reads as false.
        /// </summary>
        public static explicit operator bool(XmlNodeWrapper wrapper)
        {
            string text = ((string)wrapper ?? string.Empty).Trim();
            bool value;
            return bool.TryParse(text, out value) ? value : text.Length > 0 && int.Parse(text) != 0;
        }
    }
}
