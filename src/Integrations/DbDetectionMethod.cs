/*
 * Abstract base for rules that decide from one field's value whether a database row matches;
 * UpdateDefaultLastValue does nothing unless overridden.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using Seagull.Framework.PropertiesCheck;

namespace Seagull.Integrations.Integrations
{
    [Serializable]
    public abstract class DbDetectionMethod
    {
        [XmlAttribute]
        [DefaultValue("")]
        public string FieldName { get; set; }

        public abstract bool IsMatchRow(string fieldValue);

        public virtual void UpdateDefaultLastValue()
        {
        }
    }
}
