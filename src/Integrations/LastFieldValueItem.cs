/*
 * Holds one mapping from a variable name to a field name, plus a fallback value, serialized as XML
 * attributes. The parameterless constructor leaves all three null, while the DefaultValue
 * attributes declare empty strings as the serialization defaults.
 */
using System;
using System.ComponentModel;

using Seagull.Framework.Serialization;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Properties;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    [Serializable]
    public class LastFieldValueItem
    {
        #region 初期化
        public LastFieldValueItem() : base()
	    { }
        public LastFieldValueItem(string variable, string field, string defaultValue)
        {
            VariableName = variable;
            FieldName = field;
            DefaultValue = defaultValue;
        }
        #endregion

        #region プロパティ
        [XmlAttribute()]
        [DefaultValue("")]
        public string VariableName { get; set; }
        [DefaultValue("")]
        [XmlAttribute()]
        public string FieldName { get; set; }
        [XmlAttribute()]
        [DefaultValue("")]
        public string DefaultValue { get; set; }
        #endregion

    }
}
