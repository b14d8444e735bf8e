/*
 * Holds one integration file in memory and loads it from, or writes it to, XML. Load reads and
 * deserialises the file, wraps any failure in IntegrationFileException, and records the full path.
 * The built-in variables are later computed from that path. The Integrations setter links the
 * group back to its owning file, including when deserialisation assigns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations
{
    /// <summary>
    /// An integration file: its name, its own variables and its integrations, which are the
    /// children of an IntegrationFileActionGroup.
    /// </summary>
    [Serializable]
    [XmlRoot("IntegrationFile")]
    public class IntegrationFile
    {
        private IntegrationFileActionGroup _integrations;

        /// <summary>
        /// Both collections start non-null, so a file created in code, or whose XML lacks these
        /// elements, still has empty ones.
        /// </summary>
        public IntegrationFile()
        {
            Variables = new VariableDictionary();
            Integrations = new IntegrationFileActionGroup();
        }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The path the file was loaded from; empty for a file that lives only in memory.
        /// </summary>
        [XmlIgnore]
        public string Path { get; set; }

        [XmlElement("Variables")]
        public VariableDictionary Variables { get; set; }

        /// <summary>
        /// Setting the group, as loading does, points it back at this file.
        /// </summary>
        [XmlElement("Integrations")]
        public IntegrationFileActionGroup Integrations
        {
            get { return _integrations; }
            set
            {
                _integrations = value;
                if (value != null)
                    value.IntegrationFile = this;
            }
        }

        public static IntegrationFile Load(string path)
        {
            if (!File.Exists(path))
                throw new IntegrationFileException(string.Format(Resources.Msg_Configuration_FileDoesNotExist, path));

            IntegrationFile integrationFile;
            try
            {
                integrationFile = Serializer.FromString<IntegrationFile>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // When the error wraps another, the wrapped one's message goes into the text. The
                // caught exception stays attached as the inner exception.
                string reason = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                throw new IntegrationFileException(string.Format(Resources.Msg_IntegrationFile_UnableToLoadFile, path, reason), ex);
            }

            // Stored as a full path, so the folder and name variables do not later depend on a
            // relative path or the current directory.
            integrationFile.Path = System.IO.Path.GetFullPath(path);
            return integrationFile;
        }

        public string ToXML()
        {
            return Serializer.ToString(this);
        }

        public List<VariableInfo> GetBuiltInVariableInfoList()
        {
            // A null Path counts as empty, which gives four empty values. The folder is only asked
            // for with a non-empty path, because Path.GetDirectoryName throws on an empty string.
            // For "C:\Jobs\print.xml" the values are "print.xml", the path itself, "C:\Jobs" and
            // "print".
            string path = Path ?? string.Empty;
            var list = new List<VariableInfo>();
            list.Add(new VariableInfo(VariableNames.IntegrationFileName, typeof(string), System.IO.Path.GetFileName(path)));
            list.Add(new VariableInfo(VariableNames.IntegrationFilePath, typeof(string), path));
            list.Add(new VariableInfo(VariableNames.IntegrationFileFolder, typeof(string), path.Length == 0 ? string.Empty : System.IO.Path.GetDirectoryName(path)));
            list.Add(new VariableInfo(VariableNames.IntegrationFileNameWithoutExtension, typeof(string), System.IO.Path.GetFileNameWithoutExtension(path)));
            return list;
        }

        public List<VariableInfo> GetCustomVariableInfoList()
        {
            var list = new List<VariableInfo>();
            // A null value gets a null type rather than failing on GetType.
            foreach (var pair in Variables.Dictionary)
                list.Add(new VariableInfo(pair.Key, pair.Value == null ? null : pair.Value.GetType(), pair.Value));
            return list;
        }
    }
}
