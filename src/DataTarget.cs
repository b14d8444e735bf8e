/*
 * Wraps a DataSystem that supplies a value inline (plain DataSystem), from a file or from a web
 * URL, and exposes that value as text or bytes. The file-only properties cast DataSystem to
 * FileDataSystem and either fall back or throw for the other kinds. The ToStringValue and
 * ToStringValueBytes overloads all funnel into their four-argument forms. XML serialization writes
 * Value and ValueBytes inline for non-file systems and writes a DataSystem element only for file
 * or web URL systems.
 */
using System;
using System.Text;
using Seagull.Framework;
using Seagull.Framework.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;
using Seagull.Framework.Exceptions;
using System.ComponentModel;
using System.Threading;

namespace Seagull.Integrations
{
    [Serializable]
    public class DataTarget
    {
        [XmlIgnore]
        public string Path
        {
            // Unlike the setter, the getter does not throw for non-file systems; it reports an
            // empty path.
            get
            {
                var d = DataSystem as FileDataSystem;
                if (d == null) return string.Empty;
                return d.File.Path;
            }
            set
            {
                var d = DataSystem as FileDataSystem;
                if (d != null)
                    d.File.Path = value;
                else
                    throw new InvalidOperationException("Set 'Path' is only supported in FileDataSystem");
            }
        }

        [XmlIgnore]
        public ActionTextEncoding Encoding
        {
            get
            {
                var d = DataSystem as FileDataSystem;
                if (d != null) return d.Encoding;
                throw new InvalidOperationException("Get 'Encoding' is only supported in FileDataSystem");
            }
            set
            {
                var d = DataSystem as FileDataSystem;
                if (d != null)
                    d.Encoding = value;
                else
                    throw new InvalidOperationException("Set 'Encoding' is only supported in FileDataSystem");
            }
        }

        [XmlIgnore]
        public bool IsText
        {
            get
            {
                var d = DataSystem as FileDataSystem;
                // For non-file systems, text means a non-empty Value, so a null or "" value gives
                // false.
                if (d == null) return !string.IsNullOrEmpty(Value);
                return d.IsText;
            }
        }

        [XmlIgnore]
        public bool IsBinary
        {
            get
            {
                var d = DataSystem as FileDataSystem;
                // For non-file systems, binary means ValueBytes is non-null; an empty array still
                // counts.
                if (d == null) return ValueBytes != null;
                return d.IsBinary;
            }
        }

        [XmlIgnore]
        public bool IsFile
        {
            get
            {
                return DataSystem as FileDataSystem != null;
            }
        }

        public void Validate()
        {
            DataSystem.Validate();
        }

        public static void Validate(DataTarget target)
        {
            if (target == null)
                throw new ArgumentNullException("target");
            target.Validate();
        }

        /// <summary>
        /// A null target converts to an empty string rather than null, so a possibly-null
        /// DataTarget can be used where a string is expected.
        /// </summary>
        public static implicit operator string(DataTarget data)
        {
            if (data != null)
            {
                return data.Value;
            }
            else
            {
                return string.Empty;
            }
        }

        public string ToStringValue(VariableDictionary variableDictionary, int variableSubstituteLevel, CancellationToken cancelToken)
        {
            // When SubstituteVariables is false, the data system receives null in place of the
            // dictionary.
            return DataSystem.ToStringValue(SubstituteVariables ? variableDictionary : null, variableSubstituteLevel, cancelToken);
        }

        public string ToStringValue(VariableDictionary variableDictionary, int variableSubstituteLevel)
        {
            return ToStringValue(variableDictionary, variableSubstituteLevel, CancellationToken.None);
        }

        public string ToStringValue(VariableDictionary variableDictionary, CancellationToken cancelToken)
        {
            // Omitting the level uses 2.
            return ToStringValue(variableDictionary, 2, cancelToken);
        }

        public string ToStringValue(VariableDictionary variableDictionary)
        {
            return ToStringValue(variableDictionary, CancellationToken.None);
        }

        public byte[] ToStringValueBytes(Encoding encoding, VariableDictionary variableDictionary, int variableSubstituteLevel, CancellationToken cancelToken)
        {
            return DataSystem.ToStringValueBytes(encoding, SubstituteVariables ? variableDictionary : null, variableSubstituteLevel, cancelToken);
        }

        public byte[] ToStringValueBytes(Encoding encoding, VariableDictionary variableDictionary, int variableSubstituteLevel)
        {
            return ToStringValueBytes(encoding, variableDictionary, variableSubstituteLevel, CancellationToken.None);
        }

        public byte[] ToStringValueBytes(Encoding encoding, CancellationToken cancelToken)
        {
            // These shorter overloads always pass a null dictionary and level 1, so no dictionary
            // reaches the data system whatever SubstituteVariables says.
            return ToStringValueBytes(encoding, null, 1, cancelToken);
        }

        public byte[] ToStringValueBytes(Encoding encoding)
        {
            return ToStringValueBytes(encoding, CancellationToken.None);
        }

        public byte[] ToValueBytes(VariableDictionary variableDictionary, CancellationToken cancelToken)
        {
            // Unlike the ToString forms, this passes the dictionary through without consulting
            // SubstituteVariables.
            return DataSystem.ToValueBytes(variableDictionary, cancelToken);
        }

        public byte[] ToValueBytes(VariableDictionary variableDictionary)
        {
            return ToValueBytes(variableDictionary, CancellationToken.None);
        }

        public static DataTarget CreateFileDataTarget()
        {
            return new DataTarget { DataSystem = new FileDataSystem() };
        }

        public static DataTarget CreateWebUrlDataTarget()
        {
            return new DataTarget { DataSystem = new WebUrlDataSystem() };
        }

        public static DataTarget CreateDataTarget(string value = "")
        {
            return new DataTarget { Value = value };
        }

        /// <summary>
        /// A new target starts as an inline plain DataSystem with an empty value and with
        /// substitution on, so Value and ValueBytes work at once, including while the deserializer
        /// fills them.
        /// </summary>
        public DataTarget()
        {
            SubstituteVariables = true;
            DataSystem = new DataSystem { Value = string.Empty };
        }

        public virtual string ToXML()
        {
            return Serializer.ToString(this);
        }

        /// <summary>
        /// Value and ValueBytes forward to the current DataSystem, so values set before DataSystem
        /// is replaced stay with the old object.
        /// </summary>
        [XmlElement]
        [DefaultValue(null)]
        public virtual byte[] ValueBytes
        {
            get
            {
                return DataSystem.ValueBytes;
            }
            set
            {
                DataSystem.ValueBytes = value;
            }
        }

        [XmlElement]
        public virtual SerializableString Value
        {
            get
            {
                return DataSystem.Value;
            }
            set
            {
                DataSystem.Value = value;
            }
        }

        [DefaultValue(true)]
        [XmlAttribute]
        public bool SubstituteVariables { get; set; }

        /// <summary>
        /// On read, the element name chooses the concrete type: "DataSystem.File" gives
        /// FileDataSystem, "DataSystem.WebUrl" gives WebUrlDataSystem and "DataSystem" gives the
        /// plain type.
        /// </summary>
        [XmlElement("DataSystem.WebUrl", typeof(WebUrlDataSystem))]
        [XmlElement("DataSystem", typeof(DataSystem))]
        [XmlElement("DataSystem.File", typeof(FileDataSystem))]
        public DataSystem DataSystem { get; set; }

        public bool ShouldSerializeValue()
        {
            // A file system's content is not written as Value, and an empty inline value is
            // omitted too.
            return !(DataSystem is FileDataSystem) && !string.IsNullOrEmpty(Value);
        }

        public bool ShouldSerializeValueBytes()
        {
            return !(DataSystem is FileDataSystem) && ValueBytes != null;
        }

        public bool ShouldSerializeDataSystem()
        {
            // A plain DataSystem is never written as an element; its content travels through Value
            // and ValueBytes, and on read the constructor's default DataSystem receives them.
            return DataSystem is FileDataSystem || DataSystem is WebUrlDataSystem;
        }

        public static T FromXML<T>(string xml) where T : new()
        {
            // A null or empty string is rejected with ArgumentException before the serializer sees
            // it.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }

            return Serializer.FromString<T>(xml);
        }
    }
}
