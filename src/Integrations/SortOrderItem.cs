using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// One key of the order in which detected files are taken.
    /// </summary>
    [Serializable]
    public class SortOrderItem
    {
        [XmlAttribute]
        public SortOrderField SortOrderField { get; set; }

        [XmlAttribute]
        [DefaultValue(SortOrderDirection.Ascending)]
        public SortOrderDirection SortOrderDirection { get; set; }
    }
}
