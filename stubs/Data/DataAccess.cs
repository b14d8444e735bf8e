// Stand-in for the maker's Seagull.Data library (data access): one DatabaseInterface per connection
// kind that can be had here. MySQL/MariaDB goes through MySqlConnector (NuGet); text files go
// through the own reader in TextFileClient.cs. ODBC, OLE DB, SQL Server, Access and SAP IDoc get no
// interface (the factory returns null).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using MySqlConnector;
using Seagull.Data.Databases;
using Seagull.Data.TextFileClient;
using Seagull.Data.XmlSerialization;

namespace Seagull.Data.Core
{
    using Seagull.Data.Core.DataAccess;

    public static class DatabaseInterfaceFactory
    {
        public static DatabaseInterface CreateDatabaseInterface(DatabaseConnectionData connectionData, RecordSetData recordSetData)
        {
            return CreateDatabaseInterface(connectionData, recordSetData == null ? null : recordSetData.SelectCommand);
        }

        /// <summary>Null when the connection is missing or its kind cannot be opened here.</summary>
        public static DatabaseInterface CreateDatabaseInterface(DatabaseConnectionData connectionData, SelectCommandData selectCommandData)
        {
            switch (connectionData == null ? (ConnectionType?)null : connectionData.Type)
            {
                case ConnectionType.MySQL:
                    return new MySqlDatabaseInterface(connectionData, selectCommandData);
                case ConnectionType.Text:
                    return new TextFileDatabaseInterface(connectionData, selectCommandData);
                default:
                    return null;
            }
        }
    }

    public abstract class DatabaseInterface
    {
        private readonly SelectCommandData _selectCommand;

        protected DatabaseInterface(DatabaseConnectionData connectionData, SelectCommandData selectCommand)
        {
            ConnectionString = connectionData.ConnectionString ?? string.Empty;
            _selectCommand = selectCommand ?? new SelectCommandData();
        }

        public string ConnectionString { get; protected set; }

        /// <summary>The database file of a file-based source; setting it rewrites ConnectionString.</summary>
        public virtual string FileName
        {
            get { return null; }
            set { }
        }

        public abstract DatabaseType DatabaseType { get; }
        public abstract string FieldStartQuoteChar { get; }
        public abstract string FieldEndQuoteChar { get; }
        public abstract string DataStartQuoteChar { get; }
        public abstract string DataEndQuoteChar { get; }

        /// <summary>A closed connection, or null for sources that are not opened through ADO.NET.</summary>
        public abstract DbConnection CreateDbConnection();

        public bool OpenDbConnection(DbConnection dbConnection)
        {
            try
            {
                if (dbConnection != null && dbConnection.State != ConnectionState.Open)
                {
                    dbConnection.Open();
                }
                return dbConnection != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A command builder attached to the adapter, or null when the source cannot be updated.</summary>
        public virtual DbCommandBuilder CreateDbCommandBuilder(DbDataAdapter dbDataAdapter)
        {
            return null;
        }

        /// <summary>
        /// Writes the parsed SELECT back with its WHERE terms. A term on a field compares it with a
        /// parameter; the values go to the select command's Parameters, which the reader binds.
        /// </summary>
        public string CreateSelectStatement(SqlParserComponents sqlParserComponents, out Exception exception)
        {
            exception = null;
            try
            {
                _selectCommand.Parameters.Clear();
                var where = new StringBuilder();
                for (int i = 0; i < sqlParserComponents.Queries.Count; i++)
                {
                    var query = sqlParserComponents.Queries[i];
                    string term = query.Criteria;
                    if (query.Field != null)
                    {
                        string parameterName = "@sgp" + _selectCommand.Parameters.Count;
                        _selectCommand.Parameters.Add(new SelectCommandParameter { Name = parameterName, Value = query.Criteria });
                        term = string.Format("{0} {1} {2}", query.Field.QuotedAndEscaped, query.OperatorText, parameterName);
                    }
                    where.Append(query.OpenParenthesis).Append(term).Append(query.CloseParenthesis);
                    if (i < sqlParserComponents.Queries.Count - 1)
                    {
                        where.Append(query.LogicalOperator == LogicalOperator.And ? " AND " : " OR ");
                    }
                }
                return sqlParserComponents.Head + (where.Length > 0 ? " WHERE " + where : string.Empty)
                    + (sqlParserComponents.Tail.Length > 0 ? " " + sqlParserComponents.Tail : string.Empty);
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
        }

        /// <summary>Runs the select command and keeps every row; null with an error code on failure.</summary>
        internal abstract DatabaseRecordSet Read(SelectCommandData selectCommand, out DatabaseErrorCode errorCode, out string errorMessage);
    }

}

namespace Seagull.Data.Core.DataAccess
{
    /// <summary>MySQL and MariaDB through MySqlConnector.</summary>
    public class MySqlDatabaseInterface : DatabaseInterface
    {
        public MySqlDatabaseInterface(DatabaseConnectionData connectionData, SelectCommandData selectCommand)
            : base(connectionData, selectCommand)
        {
        }

        public override DatabaseType DatabaseType { get { return DatabaseType.MySQL; } }
        public override string FieldStartQuoteChar { get { return "`"; } }
        public override string FieldEndQuoteChar { get { return "`"; } }
        public override string DataStartQuoteChar { get { return "'"; } }
        public override string DataEndQuoteChar { get { return "'"; } }

        public override DbConnection CreateDbConnection()
        {
            return new MySQLCDataDbConnection(ConnectionString);
        }

        /// <summary>Rows are found again by their key alone (OverwriteChanges).</summary>
        public override DbCommandBuilder CreateDbCommandBuilder(DbDataAdapter dbDataAdapter)
        {
            var adapter = dbDataAdapter as MySqlDataAdapter;
            return adapter == null ? null : new MySqlCommandBuilder(adapter) { ConflictOption = ConflictOption.OverwriteChanges };
        }

        internal override DatabaseRecordSet Read(SelectCommandData selectCommand, out DatabaseErrorCode errorCode, out string errorMessage)
        {
            var connection = new MySqlConnection(ConnectionString);
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                connection.Dispose();
                errorCode = DatabaseErrorCode.ConnectionError;
                errorMessage = ex.Message;
                return null;
            }

            try
            {
                var command = connection.CreateCommand();
                command.CommandText = selectCommand.Command;
                foreach (var parameter in selectCommand.Parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                }

                var fields = new List<FieldName>();
                var realFields = new List<FieldName>();
                using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    foreach (DataRow column in reader.GetSchemaTable().Rows)
                    {
                        string schema = column["BaseSchemaName"] as string, table = column["BaseTableName"] as string;
                        string name = (string)column["ColumnName"], baseName = column["BaseColumnName"] as string;
                        fields.Add(new FieldName(schema, table, name, FieldStartQuoteChar, FieldEndQuoteChar));
                        realFields.Add(new FieldName(schema, table, string.IsNullOrEmpty(baseName) ? name : baseName, FieldStartQuoteChar, FieldEndQuoteChar));
                    }
                }

                var adapter = new MySqlDataAdapter(command);
                var dataSet = new DataSet();
                adapter.Fill(dataSet);
                connection.Close();
                errorCode = DatabaseErrorCode.None;
                errorMessage = null;
                return new DatabaseRecordSet(dataSet, adapter, fields, realFields);
            }
            catch (Exception ex)
            {
                connection.Dispose();
                var mySqlException = ex as MySqlException;
                errorCode = mySqlException != null && (mySqlException.ErrorCode == MySqlErrorCode.NoSuchTable || mySqlException.ErrorCode == MySqlErrorCode.BadFieldError)
                    ? DatabaseErrorCode.MissingTableOrField : DatabaseErrorCode.QueryError;
                errorMessage = ex.Message;
                return null;
            }
        }
    }

    /// <summary>A delimited or fixed-width text file, read by TextFileReader; it cannot be updated.</summary>
    public class TextFileDatabaseInterface : DatabaseInterface
    {
        private readonly TextFileDbConnectionStringBuilder _builder;

        public TextFileDatabaseInterface(DatabaseConnectionData connectionData, SelectCommandData selectCommand)
            : base(connectionData, selectCommand)
        {
            _builder = new TextFileDbConnectionStringBuilder(ConnectionString);
        }

        public override string FileName
        {
            get { return _builder.PathName; }
            set
            {
                _builder.PathName = value;
                ConnectionString = _builder.ConnectionString;
            }
        }

        public override DatabaseType DatabaseType { get { return DatabaseType.Text; } }
        public override string FieldStartQuoteChar { get { return "\""; } }
        public override string FieldEndQuoteChar { get { return "\""; } }
        public override string DataStartQuoteChar { get { return "'"; } }
        public override string DataEndQuoteChar { get { return "'"; } }

        public override DbConnection CreateDbConnection()
        {
            return null;
        }

        internal override DatabaseRecordSet Read(SelectCommandData selectCommand, out DatabaseErrorCode errorCode, out string errorMessage)
        {
            errorCode = DatabaseErrorCode.None;
            errorMessage = null;
            if (!File.Exists(_builder.PathName))
            {
                errorCode = DatabaseErrorCode.ConnectionError;
                errorMessage = string.Format("The text file '{0}' does not exist.", _builder.PathName);
                return null;
            }

            var table = TextFileReader.Read(_builder);
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            string tableName = Path.GetFileNameWithoutExtension(_builder.PathName);
            var fields = table.Columns.Cast<DataColumn>().Select(c => new FieldName("", tableName, c.ColumnName, FieldStartQuoteChar, FieldEndQuoteChar)).ToList();
            return new DatabaseRecordSet(dataSet, null, fields, fields);
        }
    }

    /// <summary>SAP IDoc files cannot be read here: the factory never creates this interface.</summary>
    public abstract class SAPIDocFileDatabaseInterface : DatabaseInterface
    {
        protected SAPIDocFileDatabaseInterface(DatabaseConnectionData connectionData, SelectCommandData selectCommand)
            : base(connectionData, selectCommand)
        {
        }
    }

    /// <summary>
    /// The connection a MySQL interface hands out: a DbConnection over a MySqlConnector connection
    /// (which is sealed), so that callers can tell the MySQL dialect by its type.
    /// </summary>
    public class MySQLCDataDbConnection : DbConnection
    {
        private readonly MySqlConnection _connection;

        public MySQLCDataDbConnection(string connectionString)
        {
            _connection = new MySqlConnection(connectionString);
        }

        public override string ConnectionString
        {
            get { return _connection.ConnectionString; }
            set { _connection.ConnectionString = value; }
        }

        public override string Database { get { return _connection.Database; } }
        public override string DataSource { get { return _connection.DataSource; } }
        public override string ServerVersion { get { return _connection.ServerVersion; } }
        public override ConnectionState State { get { return _connection.State; } }

        public override void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            _connection.Open();
        }

        public override void Close()
        {
            _connection.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _connection.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return _connection.CreateCommand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connection.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
