// Stand-in for the maker's Seagull.Data library (database setup XML): the connection document a
// database trigger or a Transform Text to Record Set action keeps in its ConnectionInfo, in its
// plainest form, read and written with XmlSerializer. Example:
// <DatabaseSetupData>
//   <DatabaseConnections><DatabaseConnection Name="db" Type="MySQL" ConnectionString="Server=...;Database=...;User ID=...;Password=..." /></DatabaseConnections>
//   <RecordSets><RecordSet Name="rs" Connection="db"><SelectCommand Command="SELECT * FROM orders" /></RecordSet></RecordSets>
// </DatabaseSetupData>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Seagull.Data;
using Seagull.Data.Core;

namespace Seagull.Data.XmlSerialization
{
    [Serializable, XmlRoot("DatabaseSetupData")]
    public class DatabaseSetupData
    {
        [XmlArray("DatabaseConnections"), XmlArrayItem("DatabaseConnection")]
        public List<DatabaseConnectionData> DatabaseConnections { get; set; } = new List<DatabaseConnectionData>();

        [XmlArray("RecordSets"), XmlArrayItem("RecordSet", typeof(RecordSetData)), XmlArrayItem("MultiRecordSet", typeof(MultiRecordSetData))]
        public List<RecordSetData> RecordSets { get; set; } = new List<RecordSetData>();

        /// <summary>The first record set, or null when there is none.</summary>
        public RecordSetData GetPrimaryRecordSetData()
        {
            return RecordSets == null ? null : RecordSets.FirstOrDefault();
        }
    }

    [Serializable]
    public class DatabaseConnectionData
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public ConnectionType Type { get; set; }

        [XmlAttribute]
        public string ConnectionString { get; set; }
    }

    [Serializable]
    public class RecordSetData
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>Name of the DatabaseConnection the record set reads from.</summary>
        [XmlAttribute]
        public string Connection { get; set; }

        [XmlElement]
        public SelectCommandData SelectCommand { get; set; } = new SelectCommandData();

        [XmlArray("Aliases"), XmlArrayItem("Alias")]
        public List<AliasData> Aliases { get; set; }
    }

    /// <summary>A record set that joins several databases; the integrations reject it.</summary>
    [Serializable]
    public class MultiRecordSetData : RecordSetData
    {
    }

    [Serializable]
    public class SelectCommandData
    {
        [XmlAttribute]
        public string Command { get; set; }

        /// <summary>True for a statement the user wrote; generated ones may be rewritten.</summary>
        [XmlAttribute]
        public bool Custom { get; set; }

        /// <summary>Values of the @ parameters that a generated statement refers to.</summary>
        [XmlElement("Parameter")]
        public List<SelectCommandParameter> Parameters { get; set; } = new List<SelectCommandParameter>();
    }

    [Serializable]
    public class SelectCommandParameter
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    [Serializable]
    public class AliasData
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>The field the alias stands for, as "table.column".</summary>
        [XmlAttribute]
        public string Target { get; set; }

        [XmlAttribute]
        public AliasType Type { get; set; }
    }
}

namespace Seagull.Data.XmlSerialization.XmlSerializationUtility
{
    public static class XmlSerializationUtility
    {
        /// <summary>
        /// Finds the connection a record set names (case-insensitively; a blank name takes the
        /// only connection there is). Returns null with an error code and message when none fits.
        /// </summary>
        public static DatabaseConnectionData GetDatabaseConnectionData(string connection, List<DatabaseConnectionData> connections, string databaseConnectionsPath, out DatabaseErrorCode errorCode, out string errorMessage)
        {
            errorCode = DatabaseErrorCode.None;
            errorMessage = null;
            var list = connections ?? new List<DatabaseConnectionData>();
            var found = string.IsNullOrEmpty(connection) && list.Count == 1
                ? list[0]
                : list.FirstOrDefault(c => string.Equals(c.Name, connection, StringComparison.OrdinalIgnoreCase));

            if (found == null)
            {
                errorCode = DatabaseErrorCode.ConnectionError;
                errorMessage = string.Format("The database connection '{0}' is not defined.", connection);
            }
            return found;
        }
    }
}
