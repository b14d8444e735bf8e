using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// One record set of a Print Document action. FileName is the path of FileTarget, so a
    /// substituted name is the file that is read.
    /// </summary>
    [Serializable]
    public class RecordSetData
    {
        public RecordSetData()
        {
            Name = string.Empty;
            Type = RecordSetType.TextFile;
            FileTarget = new FileTarget();
            FieldDelimiter = string.Empty;
            SQLStatement = string.Empty;
            DataSourceVariableName = string.Empty;
            UserId = string.Empty;
            Password = string.Empty;
            AddIfNone = false;
        }

        [XmlAttribute, DefaultValue("")]
        public string Name { get; set; }

        [XmlAttribute, DefaultValue(RecordSetType.TextFile)]
        public RecordSetType Type { get; set; }

        [XmlIgnore]
        public string FileName
        {
            get { return FileTarget.Path; }
            set { FileTarget.Path = value; }
        }

        [XmlElement]
        public FileTarget FileTarget { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string FieldDelimiter { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string SQLStatement { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string DataSourceVariableName { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string UserId { get; set; }

        [XmlAttribute, DefaultValue("")]
        public string Password { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool AddIfNone { get; set; }

        /// <summary>
        /// The script carries AddIfNone only when it is set.
        /// </summary>
        public bool ShouldSerializeAddIfNone()
        {
            return AddIfNone;
        }
    }
}
