// Stand-in for the maker's Seagull.Data library (the reader): RecordSet opens the primary record
// set of a setup document through its DatabaseInterface, reads every row, and hands the rows out
// one at a time as text (dates in RecordSetOptions.DateTimeFormat). Errors are recorded, not thrown.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Seagull.Data.Core;
using Seagull.Data.Core.DataAccess;
using Seagull.Data.XmlSerialization;
using Seagull.Data.XmlSerialization.XmlSerializationUtility;

namespace Seagull.Data
{
    public class RecordSet
    {
        /// <summary>Full keeps the source DataSet and its adapter for updates; Fetch only reads.</summary>
        public enum DatabaseReadMethod
        {
            Fetch,
            Full
        }

        private readonly RecordSetOptions _options;
        private DatabaseRecordSet _databaseRecordSet;
        private int _nextRow;

        public RecordSet(string setupXml, RecordSetOptions options)
        {
            _options = options ?? new RecordSetOptions();
            DatabaseErrorCode errorCode = DatabaseErrorCode.None;
            string errorMessage = null;

            try
            {
                var setup = (DatabaseSetupData)new XmlSerializer(typeof(DatabaseSetupData)).Deserialize(new StringReader(setupXml));
                var recordSetData = setup.GetPrimaryRecordSetData();
                var connection = XmlSerializationUtility.GetDatabaseConnectionData(recordSetData.Connection, setup.DatabaseConnections, _options.DatabaseConnectionsPath, out errorCode, out errorMessage);
                var dbInterface = connection == null ? null : DatabaseInterfaceFactory.CreateDatabaseInterface(connection, recordSetData);

                if (connection != null && dbInterface == null)
                {
                    errorCode = DatabaseErrorCode.UnsupportedConnectionType;
                    errorMessage = string.Format("Connections of type {0} are not supported.", connection.Type);
                }
                if (dbInterface != null)
                {
                    _databaseRecordSet = dbInterface.Read(recordSetData.SelectCommand, out errorCode, out errorMessage);
                }
            }
            catch (Exception ex)
            {
                errorCode = DatabaseErrorCode.InvalidSetup;
                errorMessage = ex.Message;
            }

            ErrorCode = _databaseRecordSet == null && errorCode == DatabaseErrorCode.None ? DatabaseErrorCode.InvalidSetup : errorCode;
            ErrorMessage = errorMessage;
        }

        public bool HasError { get { return ErrorCode != DatabaseErrorCode.None; } }

        public string ErrorMessage { get; private set; }

        public DatabaseErrorCode ErrorCode { get; private set; }

        public int NumColumns { get { return _databaseRecordSet == null ? 0 : _databaseRecordSet.Fields.Count; } }

        public string FormulateErrorMessage()
        {
            switch (ErrorCode)
            {
                case DatabaseErrorCode.None: return string.Empty;
                case DatabaseErrorCode.ConnectionError: return "Could not connect to the database.";
                case DatabaseErrorCode.MissingTableOrField: return "A table or field named in the query does not exist.";
                case DatabaseErrorCode.UnsupportedConnectionType: return "The connection type is not supported.";
                case DatabaseErrorCode.InvalidSetup: return "The database setup could not be read.";
                default: return "The query failed.";
            }
        }

        public List<FieldName> GetFieldNames()
        {
            return _databaseRecordSet == null ? new List<FieldName>() : _databaseRecordSet.Fields.Select(f => f.ShallowCopy()).ToList();
        }

        /// <summary>
        /// A new table (in no DataSet) with one text column per field, column i for field i; null
        /// when nothing was read.
        /// </summary>
        public DataTable GetSchema(out List<FieldName> fields)
        {
            fields = null;
            if (_databaseRecordSet == null)
            {
                return null;
            }

            fields = GetFieldNames();
            bool singleTable = fields.Select(f => f.TableName).Distinct().Count() == 1;
            var schema = new DataTable(fields.Count > 0 ? fields[0].TableName : "Table");
            foreach (var field in fields)
            {
                var name = field.ShallowCopy();
                name.RelevantPart = singleTable ? RelevantFieldNamePart.ColumnOnly : RelevantFieldNamePart.TableAndColumn;
                schema.Columns.Add(name.DisplayNameWithoutBrackets, typeof(string));
            }
            return schema;
        }

        /// <summary>
        /// The next source row as a detached row of schema, or null past the last one. Row n of the
        /// reads is row n of GetDatabaseRecordSet(0).DataSet.Tables[0].
        /// </summary>
        public DataRow ReadNextRow(DataTable schema, List<FieldName> fields)
        {
            var rows = _databaseRecordSet == null ? null : _databaseRecordSet.DataSet.Tables[0].Rows;
            if (rows == null || _nextRow >= rows.Count)
            {
                return null;
            }

            var source = rows[_nextRow++];
            var row = schema.NewRow();
            for (int i = 0; i < schema.Columns.Count && i < source.Table.Columns.Count; i++)
            {
                object value = source[i];
                if (value is DateTime)
                {
                    row[i] = ((DateTime)value).ToString(_options.DateTimeFormat ?? "s", CultureInfo.InvariantCulture);
                }
                else
                {
                    row[i] = value is DBNull ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            return row;
        }

        public bool FindField(FieldName fieldName, out FieldKey fieldKey)
        {
            int index = _databaseRecordSet == null ? -1 : _databaseRecordSet.IndexOf(fieldName);
            fieldKey = index >= 0 ? new FieldKey(index) : null;
            return fieldKey != null;
        }

        public DatabaseRecordSet GetDatabaseRecordSet(int index)
        {
            return _databaseRecordSet;
        }

        /// <summary>BLOB fields are read as values here, so there are no files to delete.</summary>
        public void DeleteBlobFiles(int index)
        {
        }

        public void Close()
        {
            if (_databaseRecordSet != null && _databaseRecordSet.DbDataAdapter != null && _databaseRecordSet.DbDataAdapter.SelectCommand != null
                && _databaseRecordSet.DbDataAdapter.SelectCommand.Connection != null)
            {
                _databaseRecordSet.DbDataAdapter.SelectCommand.Connection.Dispose();
            }
        }
    }

    public class RecordSetOptions
    {
        public bool FetchAllFields { get; set; }
        public bool IgnoreQueryPrompts { get; set; }
        public RecordSet.DatabaseReadMethod ReadMethod { get; set; }
        public string DateTimeFormat { get; set; }
        public string DatabaseConnectionsPath { get; set; }
    }

    /// <summary>The raw rows of one query, with the adapter that read them (null for text files).</summary>
    public class DatabaseRecordSet
    {
        private readonly List<FieldName> _realFields;

        internal DatabaseRecordSet(DataSet dataSet, DbDataAdapter dbDataAdapter, List<FieldName> fields, List<FieldName> realFields)
        {
            DataSet = dataSet;
            DbDataAdapter = dbDataAdapter;
            Fields = fields;
            _realFields = realFields;
        }

        public DataSet DataSet { get; private set; }

        public DbDataAdapter DbDataAdapter { get; private set; }

        internal List<FieldName> Fields { get; private set; }

        public DbType GetColumnType(int index)
        {
            switch (Type.GetTypeCode(DataSet.Tables[0].Columns[index].DataType))
            {
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte: return DbType.Byte;
                case TypeCode.SByte: return DbType.SByte;
                case TypeCode.Int16: return DbType.Int16;
                case TypeCode.UInt16: return DbType.UInt16;
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.UInt32: return DbType.UInt32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.UInt64: return DbType.UInt64;
                case TypeCode.Single: return DbType.Single;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.DateTime: return DbType.DateTime;
                case TypeCode.String: return DbType.String;
                default: return DataSet.Tables[0].Columns[index].DataType == typeof(byte[]) ? DbType.Binary : DbType.Object;
            }
        }

        public FieldName GetColumnName(int index)
        {
            return index >= 0 && index < Fields.Count ? Fields[index] : null;
        }

        /// <summary>The table column a result field comes from (a field named with AS has another name).</summary>
        public void GetRealFieldName(FieldName fieldName, out FieldName realFieldName)
        {
            int index = IndexOf(fieldName);
            realFieldName = index >= 0 ? _realFields[index].ShallowCopy() : null;
        }

        internal int IndexOf(FieldName fieldName)
        {
            return Fields.FindIndex(f => string.Equals(f.ColumnName, fieldName.ColumnName, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(fieldName.TableName) || string.Equals(f.TableName, fieldName.TableName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public enum RelevantFieldNamePart
    {
        ColumnOnly,
        TableAndColumn,
        TableFieldName,
        SchemaTableFieldName
    }

    public enum AliasType
    {
        Field,
        Key
    }

    public class FieldKey
    {
        public FieldKey(int columnNumber)
        {
            ColumnNumber = columnNumber;
        }

        public int ColumnNumber { get; private set; }
    }

    /// <summary>
    /// A field as schema.table.column. DisplayName shows the parts RelevantPart picks, putting
    /// brackets round a part that is not a plain name; the quoted forms use the database's quotes.
    /// </summary>
    public class FieldName
    {
        private readonly string _schema;
        private readonly string _startQuote;
        private readonly string _endQuote;

        public FieldName(string schema, string table, string column, string fieldStartQuote, string fieldEndQuote)
        {
            _schema = schema ?? string.Empty;
            TableName = table ?? string.Empty;
            ColumnName = column ?? string.Empty;
            _startQuote = fieldStartQuote ?? string.Empty;
            _endQuote = fieldEndQuote ?? string.Empty;
            RelevantPart = RelevantFieldNamePart.TableAndColumn;
        }

        public string TableName { get; set; }

        public string ColumnName { get; private set; }

        public RelevantFieldNamePart RelevantPart { get; set; }

        public string DisplayName { get { return string.Join(".", Parts().Select(p => p.All(c => char.IsLetterOrDigit(c) || c == '_') ? p : "[" + p + "]")); } }

        public string DisplayNameWithoutBrackets { get { return string.Join(".", Parts()); } }

        public string ColumnNameQuotedAndEscaped { get { return Quote(ColumnName); } }

        public string TableQuotedAndEscaped { get { return (_schema.Length > 0 ? Quote(_schema) + "." : string.Empty) + Quote(TableName); } }

        /// <summary>schema.table.column, each part quoted, empty parts left out.</summary>
        internal string QuotedAndEscaped
        {
            get { return string.Join(".", new[] { _schema, TableName, ColumnName }.Where(p => p.Length > 0).Select(Quote)); }
        }

        public FieldName ShallowCopy()
        {
            return (FieldName)MemberwiseClone();
        }

        public override string ToString()
        {
            return DisplayName;
        }

        private IEnumerable<string> Parts()
        {
            var parts = RelevantPart == RelevantFieldNamePart.ColumnOnly ? new[] { ColumnName }
                : RelevantPart == RelevantFieldNamePart.SchemaTableFieldName ? new[] { _schema, TableName, ColumnName }
                : new[] { TableName, ColumnName };
            return parts.Where(p => p.Length > 0);
        }

        private string Quote(string part)
        {
            return _startQuote + (_endQuote.Length > 0 ? part.Replace(_endQuote, _endQuote + _endQuote) : part) + _endQuote;
        }
    }
}
