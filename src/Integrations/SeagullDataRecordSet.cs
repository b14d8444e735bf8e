/*
 * Wraps a database setup for one primary record set: it opens that record set and its database
 * interface on first use, can narrow the SELECT to new or matching rows by a detection method,
 * reads rows into a DbRecordSet, and can then write changes back. The order of calls matters.
 * DetectionMethod must be set before PrimaryRecordSet is first read, because that fixes the read
 * method. UpdateSelectStatement must run before that first read too, because the record set is
 * built from a serialized snapshot of the setup. GetDataSet fills _fields and DataSetToUpdate,
 * which UpdateRecords then uses. When CancelToken is set, the long calls run through
 * AsyncFunctionInvoke so a wait can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using Seagull.Data;
using Seagull.Data.Core;
using Seagull.Data.Core.DataAccess;
using Seagull.Data.Databases;
using Seagull.Data.XmlSerialization;
using Seagull.Data.XmlSerialization.XmlSerializationUtility;
using Seagull.Framework.Serialization;
using Seagull.Librarian.LocationSetup;
using Seagull.Integrations.Properties;
using System.Diagnostics;
using DatabaseReadMethod = Seagull.Data.RecordSet.DatabaseReadMethod;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Only setups whose primary record set is a single record set are accepted; both constructors
    /// throw for a MultiRecordSetData.
    /// </summary>
    public class SeagullDataRecordSet : IDisposable
    {
        /// <summary>
        /// The record set is given this format for its DateTime values, with milliseconds. The
        /// timestamp criterion in UpdateSelectStatement uses a space-separated format instead.
        /// </summary>
        private const string _ISO8601Format = "yyyy-MM-ddTHH:mm:ss.fff";
        private DatabaseSetupData _dbSetupData;
        /// <summary>
        /// Set by GetSchema inside GetDataSet and null before that. Column i of the result table
        /// and parameter i in UpdateAllRecords both follow this list by index.
        /// </summary>
        private List<FieldName> _fields;
        /// <summary>
        /// Assigned only when PrimaryRecordSet is first built. Until then NeedUpdateRecords
        /// compares against the enum's default value.
        /// </summary>
        private DatabaseReadMethod _readMethod;
        /// <summary>
        /// Built on first access to PrimaryRecordSet, then reused until Dispose.
        /// </summary>
        private Data.RecordSet _primaryRecordSet;
        /// <summary>
        /// Built on first access to PrimaryDatabaseInterface and reused for parsing, SQL generation
        /// and direct commands.
        /// </summary>
        private DatabaseInterface _primaryDatabaseInterface;

        #region public interfaces

        /// <summary>
        /// Deserializes the setup XML; a non-blank baseDirectory is used to resolve relative
        /// database file names. Invalid XML, or XML without record sets, throws
        /// InvalidIntegrationActionException.
        /// </summary>
        public SeagullDataRecordSet(string databaseSetupDataXml, string baseDirectory = "")
        {
            _dbSetupData = CreateDatabaseSetupData(databaseSetupDataXml, baseDirectory);

            if (_dbSetupData.GetPrimaryRecordSetData() is MultiRecordSetData)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_UnsupportedMultipleDatabase);
            }
        }

        /// <summary>
        /// Uses the given setup object directly, so edits made by UpdateSelectStatement change the
        /// caller's object as well.
        /// </summary>
        public SeagullDataRecordSet(DatabaseSetupData databaseSetupData)
        {
            if (databaseSetupData == null)
            {
                throw new ArgumentNullException();
            }

            _dbSetupData = databaseSetupData;

            if (_dbSetupData.GetPrimaryRecordSetData() is MultiRecordSetData)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_UnsupportedMultipleDatabase);
            }
        }

        /// <summary>
        /// Deletes the blob files of record set 0, then closes the record set. If the record set
        /// was never built, nothing happens. The database interface is not released here.
        /// </summary>
        public void Dispose()
        {
            if (_primaryRecordSet != null)
            {
                _primaryRecordSet.DeleteBlobFiles(0);
                _primaryRecordSet.Close();
            }
        }

        #region Public Properties

        /// <summary>
        /// When non-null, every AsyncFunctionInvoke call runs on a worker thread and waits either
        /// for completion or for this token.
        /// </summary>
        public CancellationToken? CancelToken
        {
            get;
            set;
        }

        /// <summary>
        /// Null means all rows are read with no filter and no write-back. Which subclass is set
        /// decides the read method, the SELECT criterion and the kind of update.
        /// </summary>
        public DbDetectionMethod DetectionMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Optional message sink. WriteMessage calls it only when it is non-null.
        /// </summary>
        public WriteMessageDelegate WriteMessageAction
        {
            get;
            set;
        }

        /// <summary>
        /// Reflects the current command, including a rewrite stored by UpdateSelectStatement.
        /// </summary>
        public string SelectCommandText
        {
            get { return _dbSetupData.GetPrimaryRecordSetData().SelectCommand.Command; }
        }

        /// <summary>
        /// Built once, on first read. Later changes to DetectionMethod or to the setup data do not
        /// reach an existing instance.
        /// </summary>
        public Data.RecordSet PrimaryRecordSet
        {
            get
            {
                if (_primaryRecordSet == null)
                {
                    // The read method is fixed here from the DetectionMethod in effect at this
                    // moment.
                    _readMethod = GetReadMethod(DetectionMethod);

                    _primaryRecordSet = AsyncFunctionInvoke<Data.RecordSet>(() =>
                    {
                        var dotNetLocationManager = new DotNetLocationManager();
                        string databaseConnectionsPath = dotNetLocationManager.GetLocation("BarTender", "Database Connections");

                        // Query prompts are skipped for generated SQL and left active only for a
                        // custom select command.
                        bool ignoreQueryPrompts = _dbSetupData.GetPrimaryRecordSetData().SelectCommand.Custom ? false : true;

                        Process.GetCurrentProcess().Refresh();

                        // The options ask only for the selected fields and pass the ISO date
                        // format and the connections folder found above.
                        return new Data.RecordSet(Serializer.ToString(_dbSetupData), new RecordSetOptions
                        {
                            FetchAllFields = false,
                            IgnoreQueryPrompts = ignoreQueryPrompts,
                            ReadMethod = _readMethod,
                            DateTimeFormat = _ISO8601Format,
                            DatabaseConnectionsPath = databaseConnectionsPath
                        });
                    });
                }

                return _primaryRecordSet;
            }
        }

        /// <summary>
        /// The error code and message from GetDatabaseConnectionData are not looked at. Only a null
        /// result from the factory raises an exception, which carries the select command.
        /// </summary>
        public DatabaseInterface PrimaryDatabaseInterface
        {
            get
            {
                if (_primaryDatabaseInterface == null)
                {
                    DatabaseErrorCode error;
                    string errorMessage;
                    DatabaseConnectionData dbConnData = XmlSerializationUtility.GetDatabaseConnectionData(_dbSetupData.GetPrimaryRecordSetData().Connection, _dbSetupData.DatabaseConnections, "", out error, out errorMessage);

                    _primaryDatabaseInterface = DatabaseInterfaceFactory.CreateDatabaseInterface(dbConnData, _dbSetupData.GetPrimaryRecordSetData());

                    if (_primaryDatabaseInterface == null)
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_InvalidDatabaseInterface, _dbSetupData.GetPrimaryRecordSetData().SelectCommand);
                    }
                }

                return _primaryDatabaseInterface;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a condition for the detection field in front of the existing WHERE conditions and
        /// stores the rebuilt SQL in the setup. It returns false and leaves the command unchanged
        /// in these cases: custom SQL, a null or all-records method, a parse failure, an empty
        /// field name, a text or SAP IDoc file interface, a failed or empty SQL build, or any
        /// exception thrown inside the try.
        /// </summary>
        public bool UpdateSelectStatement()
        {
            if (PrimaryRecordSetData.SelectCommand.Custom)
            {
                return false;
            }

            if (DetectionMethod == null || DetectionMethod is AllRecordsDbDetectionMethod)
            {
                return false;
            }

            var sqlParserComponents = ParseSQL(PrimaryRecordSetData.SelectCommand.Command, PrimaryRecordSetData.SelectCommand.Custom);

            if (sqlParserComponents == null)
            {
                return false;
            }

            var realFieldName = MapRealFieldName(DetectionMethod.FieldName);

            if (realFieldName == null)
            {
                return false;
            }

            // The new condition is put first, so this operator joins it to the old first condition
            // with And. Or is chosen only when there is no condition after it.
            var operatorToNext = sqlParserComponents.Queries.Count > 0 ? LogicalOperator.And : LogicalOperator.Or;
            QueryData queryData;

            if (DetectionMethod is FieldIncreasingDbDetectionMethod)
            {
                // For example, a DefaultLastValue of 42 yields "(field >= 42)": the threshold is
                // already one past the last row seen, so only rows added after it are selected.
                var lastRowID = (DetectionMethod as FieldIncreasingDbDetectionMethod).DefaultLastValue.ToString();
                queryData = new QueryData("(", ")", realFieldName, "", DbOperator.GreaterThanOrEqualTo, operatorToNext);
                queryData.SetCriteria(lastRowID);
            }
            else if (DetectionMethod is FieldTimestampDbDetectionMethod)
            {
                // For example, a DefaultLastValue with 250 milliseconds ends in ".250", and the
                // condition becomes "(field >= that text)".
                var lastDateTime = ((DetectionMethod as FieldTimestampDbDetectionMethod).DefaultLastValue).ToString("yyyy-MM-dd HH:mm:ss.fff");
                queryData = new QueryData("(", ")", realFieldName, "", DbOperator.GreaterThanOrEqualTo, operatorToNext);
                queryData.SetCriteria(lastDateTime);
            }
            else if (DetectionMethod is FieldValueChangeDbDetectionMethod)
            {
                // The value-change method selects rows whose field equals Value, compared through
                // its string form.
                var expectValue = (DetectionMethod as FieldValueChangeDbDetectionMethod).Value.ToString();
                queryData = new QueryData("(", ")", realFieldName, "", DbOperator.EqualTo, operatorToNext);
                queryData.SetCriteria(expectValue);
            }
            else
            {
                // Any other detection type throws here. This is outside the try below, so the
                // exception reaches the caller.
                throw new InvalidOperationException();
            }

            try
            {
                sqlParserComponents.Queries.Insert(0, queryData);

                // The condition was added only to the local parse result, so returning here leaves
                // the stored command unchanged.
                if (PrimaryDatabaseInterface is TextFileDatabaseInterface || PrimaryDatabaseInterface is SAPIDocFileDatabaseInterface)
                {
                    return false;
                }

                Exception exception;
                var cmd = PrimaryDatabaseInterface.CreateSelectStatement(sqlParserComponents, out exception);

                if (exception != null || string.IsNullOrEmpty(cmd))
                {
                    return false;
                }

                //change the global setting "SelectCommand"
                sqlParserComponents = ParseSQL(cmd, PrimaryRecordSetData.SelectCommand.Custom);

                if (sqlParserComponents == null)
                {
                    return false;
                }

                // Writes into the shared setup data. The change reaches the record set only if
                // PrimaryRecordSet has not been built yet.
                PrimaryRecordSetData.SelectCommand.Command = cmd;
                WriteMessage(ActionMessageLevel.Trace, "Update select statement to:{0}", PrimaryRecordSetData.SelectCommand.Command);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns only after UpdateSelectStatement has finished. With CancelToken set, waiting can
        /// be ended by cancellation, which throws instead of returning.
        /// </summary>
        public bool UpdateSelectStatementAsync()
        {
            return AsyncFunctionInvoke<bool>(() =>
            {
                return UpdateSelectStatement();
            });
        }

        /// <summary>
        /// Reads the schema, which fills _fields, and builds a one-table DbRecordSet. It adds the
        /// rows the detection method accepts, renames the columns, and moves the method's last
        /// value forward. When writes are needed, it also collects the matching source rows in
        /// DataSetToUpdate for UpdateRecords.
        /// </summary>
        public DbRecordSet GetDataSet()
        {
            var schema = AsyncFunctionInvoke<DataTable>(() =>
            {
                return PrimaryRecordSet.GetSchema(out _fields);
            });

            // A null schema yields null, and _fields and DataSetToUpdate are left as GetSchema set
            // them.
            if (schema == null)
            {
                WriteMessage(ActionMessageLevel.Error, "DataTable is empty");
                return null;
            }

            DbRecordSet dbRecordSet = new DbRecordSet();
            dbRecordSet.Tables.Add(schema);

            // With no field information, the caller gets the schema table with no rows, and the
            // columns are not renamed.
            if (_fields == null || _fields.Count == 0)
            {
                WriteMessage(ActionMessageLevel.Error, "Fields information is empty");
                return dbRecordSet;
            }

            DatabaseRecordSet drs = PrimaryRecordSet.GetDatabaseRecordSet(0);

            // DataSet.Clone copies structure only. The clone then receives just the source rows
            // matched below, so UpdateRecords works only on rows the caller received.
            if (NeedUpdateRecords && drs.DataSet != null && drs.DataSet.Tables.Count > 0)
            {
                DataSetToUpdate = drs.DataSet.Clone();
            }
            else
            {
                DataSetToUpdate = null;
            }

            // FindFieldIndex returns -1 when the field is not found. In that case rows are still
            // read for a null or all-records method, and for any other method no rows are read at
            // all.
            int dataSetFieldIndex = (DetectionMethod != null) ? FindFieldIndex(DetectionMethod.FieldName, _fields) : 0;

            if (dataSetFieldIndex >= 0 || DetectionMethod is AllRecordsDbDetectionMethod || DetectionMethod == null)
            {
                int index = 0;
                var row = PrimaryRecordSet.ReadNextRow(schema, _fields);

                while (row != null)
                {
                    // The detection method sees the field value as text. Without a field index it
                    // gets an empty string.
                    var fieldValueToCheck = (dataSetFieldIndex >= 0) ? row[dataSetFieldIndex].ToString() : string.Empty;

                    if (DetectionMethod == null || DetectionMethod.IsMatchRow(fieldValueToCheck))
                    {
                        dbRecordSet.Tables[0].Rows.Add(row);

                        if (DataSetToUpdate != null)
                        {
                            // index counts every row read, matched or not, so it picks the row at
                            // the same position in the record set's own table.
                            var dataRowFromDBTable = PrimaryRecordSet.GetDatabaseRecordSet(0).DataSet.Tables[0].Rows[index];
                            DataSetToUpdate.Tables[0].ImportRow(dataRowFromDBTable);
                        }
                    }

                    row = PrimaryRecordSet.ReadNextRow(schema, _fields);

                    ++index;
                }
            }

            bool singleTable = SeagullDataHelper.IsSingleTable(_fields);

            // Column i is renamed from _fields[i]. Single-table results keep only the column part
            // and take the table name from the first field; joined results keep the table part so
            // names from different tables stay distinct.
            for (int i = 0; i < _fields.Count; i++)
            {
                // The shallow copy lets RelevantPart change without altering the entries kept in
                // _fields.
                FieldName columnName = _fields[i].ShallowCopy();

                if (singleTable)
                {
                    columnName.RelevantPart = RelevantFieldNamePart.ColumnOnly;
                    if (i == 0)
                    {
                        dbRecordSet.Tables[0].TableName = columnName.TableName;
                    }
                }
                else
                {
                    columnName.RelevantPart = RelevantFieldNamePart.TableAndColumn;
                }

                dbRecordSet.Tables[0].Columns[i].ColumnName = columnName.DisplayNameWithoutBrackets;
            }

            // The last value moves forward only when at least one row was returned, so an empty
            // read keeps the same threshold for the next call.
            if (DetectionMethod != null && dbRecordSet != null && dbRecordSet.Tables.Count > 0 && dbRecordSet.Tables[0].Rows.Count > 0)
            {
                DetectionMethod.UpdateDefaultLastValue();
            }

            return dbRecordSet;
        }

        /// <summary>
        /// Does nothing unless the read method is Full, which GetReadMethod chooses only for the
        /// all-records method and for a value-change method with UpdateFieldAfterProcessing. It
        /// needs a prior GetDataSet call that filled DataSetToUpdate; otherwise it reports that
        /// updating is not supported. Other detection types fall through without writing anything.
        /// </summary>
        public void UpdateRecords()
        {
            if (!NeedUpdateRecords)
            {
                return;
            }

            if (DataSetToUpdate == null)
            {
                WriteMessage(ActionMessageLevel.Error, Resources.Msg_DatabaseIntegration_UpdatingRecordsNotSupported);
                return;
            }

            if (DetectionMethod is AllRecordsDbDetectionMethod)
            {
                UpdateAllRecords(DetectionMethod as AllRecordsDbDetectionMethod);
            }
            else if (DetectionMethod is FieldValueChangeDbDetectionMethod)
            {
                if (!SeagullDataHelper.IsSingleTable(_fields))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_UpdatingRecordsNotSupportedForJoinedTables);
                }

                var valueChangeMethod = DetectionMethod as FieldValueChangeDbDetectionMethod;

                // If the field is not found, the rows keep their values, but UpdateDataSet below
                // still runs.
                var columnIndex = FindFieldIndex(valueChangeMethod.FieldName, PrimaryRecordSet.GetFieldNames());

                if (columnIndex >= 0)
                {
                    Type columnType;

                    foreach (DataRow row in DataSetToUpdate.Tables[0].Rows)
                    {
                        columnType = row.Table.Columns[columnIndex].DataType;

                        row.BeginEdit();
                        // Convert.ChangeType turns NewValue into the column's type. A value that
                        // cannot be converted throws, and the update stops before any row is sent.
                        row[columnIndex] = Convert.ChangeType(valueChangeMethod.NewValue, columnType);
                        row.EndEdit();
                    }
                }

                UpdateDataSet(DataSetToUpdate, PrimaryRecordSet.GetDatabaseRecordSet(0).DbDataAdapter);
            }
        }

        #endregion

        #endregion

        #region private interfaces

        private delegate object AsyncFunctionDelegate();

        #region Public static methods

        /// <summary>
        /// Any exception from deserializing or resolving is swallowed. A null result, or a setup
        /// with no record sets, is then reported as invalid connection info, with the input text
        /// attached. If resolving fails after deserialization succeeded, the deserialized setup is
        /// still returned.
        /// </summary>
        public static DatabaseSetupData CreateDatabaseSetupData(string connectionInfo, string baseDirectory)
        {
            DatabaseSetupData dbSetupData = null;

            try
            {
                dbSetupData = Serializer.FromString<DatabaseSetupData>(connectionInfo);

                if (!string.IsNullOrWhiteSpace(baseDirectory))
                {
                    SeagullDataHelper.ResolveRelativeDBFileName(dbSetupData, baseDirectory);
                }
            }
            catch
            {
            }

            if (dbSetupData == null || dbSetupData.RecordSets == null || dbSetupData.RecordSets.Count == 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_InvalidConnectionInfo, connectionInfo);
            }

            return dbSetupData;
        }

        #endregion

        #region Private update methods

        /// <summary>
        /// The format string and its arguments are passed through unformatted, so the receiver does
        /// the formatting.
        /// </summary>
        public delegate void WriteMessageDelegate(ActionMessageLevel messageLevel, string message, params Object[] args);

        /// <summary>
        /// Holds the source rows matched by the last GetDataSet, or null when no write-back is
        /// needed.
        /// </summary>
        private DataSet DataSetToUpdate
        {
            get;
            set;
        }

        /// <summary>
        /// True only when a detection method is set and the record set was opened with the Full
        /// read method.
        /// </summary>
        private bool NeedUpdateRecords
        {
            get { return DetectionMethod != null && _readMethod == DatabaseReadMethod.Full; }
        }

        /// <summary>
        /// Read from the setup each time, so it always shows the current select command.
        /// </summary>
        private RecordSetData PrimaryRecordSetData
        {
            get { return _dbSetupData.GetPrimaryRecordSetData(); }
        }

        /// <summary>
        /// If CopyToTable is set, it first copies every matched row into allRecordsMethod.Table. In
        /// all cases it then deletes those rows from the source table through the data adapter. The
        /// delete still runs if the connection for the copy fails to open.
        /// </summary>
        private void UpdateAllRecords(AllRecordsDbDetectionMethod allRecordsMethod)
        {
            if (allRecordsMethod == null)
            {
                throw new ArgumentNullException();
            }

            if (allRecordsMethod.CopyToTable)
            {
                DataColumn[] primaryKey;
                // The identity and primary-key facts come from the source adapter. They decide the
                // IDENTITY_INSERT prefix and whether a key constraint is added.
                var hasIdentityField = SeagullDataHelper.HasIdentityColumn(PrimaryRecordSet.GetDatabaseRecordSet(0).DbDataAdapter, out primaryKey);

                DbConnection dbConnection = PrimaryDatabaseInterface.CreateDbConnection();
                using (dbConnection)
                {
                    if (PrimaryDatabaseInterface.OpenDbConnection(dbConnection))
                    {
                        List<FieldName> realFieldNames = GetRealFieldNames(_fields);
                        string fieldList = GetFieldList(realFieldNames);

                        // The source table is taken from the first real field. The destination
                        // uses the same field with its table name replaced.
                        var sourceField = realFieldNames[0];
                        var destField = sourceField.ShallowCopy();
                        destField.TableName = allRecordsMethod.Table;

                        DbCommand dbCmd = dbConnection.CreateCommand();

                        using (dbCmd)
                        {
                            try
                            {
                                if (dbConnection is MySQLCDataDbConnection)
                                {
                                    dbCmd.CommandText = string.Format("CREATE TABLE {0} LIKE {1}", destField.TableQuotedAndEscaped, sourceField.TableQuotedAndEscaped);
                                }
                                else
                                {
                                    // SELECT INTO with WHERE 1=0 creates an empty table with the
                                    // selected columns; MySQL uses CREATE TABLE LIKE instead.
                                    dbCmd.CommandText = string.Format("SELECT {0} into {1} FROM {2} WHERE 1=0", fieldList, destField.TableQuotedAndEscaped, sourceField.TableQuotedAndEscaped);
                                }
                                // Any failure while creating the table is swallowed by the outer
                                // catch, and the inserts below still run.
                                dbCmd.ExecuteNonQuery();
                                
                                if (primaryKey != null && primaryKey.Length > 0)
                                {
                                    // Primary-key columns are matched to real field names ignoring
                                    // case. The constraint is named pk_ plus the destination table
                                    // name, and a failure is only traced.
                                    var primaryKeyNames = realFieldNames.Where(item => Array.Find(primaryKey, x => string.Compare(x.ColumnName, item.ColumnName, true) == 0) != null);
                                    dbCmd.CommandText = string.Format("ALTER TABLE {0} ADD CONSTRAINT pk_{1} PRIMARY KEY ({2})", destField.TableQuotedAndEscaped, destField.TableName, GetFieldList(primaryKeyNames));

                                    try
                                    {
                                        dbCmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteMessage(ActionMessageLevel.Trace, "Failed to execute '{0}'. Details: {1}", dbCmd.CommandText, ex.Message);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        foreach (DataRow row in DataSetToUpdate.Tables[0].Rows)
                        {
                            dbCmd = dbConnection.CreateCommand();

                            if (hasIdentityField && !(dbConnection is MySQLCDataDbConnection))
                            {
                                // IDENTITY_INSERT lets the source identity values be inserted as
                                // they are. MySQL takes them as they are without it.
                                dbCmd.CommandText = string.Format("SET IDENTITY_INSERT {0} ON;INSERT INTO {0} ({1}) VALUES ({2})",
                                    destField.TableQuotedAndEscaped, fieldList, GetParameterList(realFieldNames));
                            }
                            else
                            {
                                dbCmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
                                    destField.TableQuotedAndEscaped, fieldList, GetParameterList(realFieldNames));
                            }

                            // Parameter i+1 fills placeholder @p(i+1) from GetParameterList. With
                            // three columns, the values bind to @p1, @p2 and @p3 in column order.
                            for (int i = 0; i < DataSetToUpdate.Tables[0].Columns.Count; i++)
                            {
                                DbParameter dbParameter = dbCmd.CreateParameter();
                                dbParameter.ParameterName = string.Format("p{0}", i + 1);
                                dbParameter.DbType = PrimaryRecordSet.GetDatabaseRecordSet(0).GetColumnType(i);

                                // For SqlClient, an Object column is bound as VarBinary so binary
                                // values can be passed.
                                if (dbParameter is System.Data.SqlClient.SqlParameter && dbParameter.DbType == DbType.Object)
                                {
                                    var sqlParameter = dbParameter as System.Data.SqlClient.SqlParameter;
                                    sqlParameter.SqlDbType = SqlDbType.VarBinary;
                                }

                                dbParameter.Value = row[i];
                                dbCmd.Parameters.Add(dbParameter);
                            }

                            // Only the first row's insert text is traced, so the log does not
                            // repeat once for each row.
                            if (ReferenceEquals(row, DataSetToUpdate.Tables[0].Rows[0]))
                            {
                                WriteMessage(ActionMessageLevel.Trace, "Execute insert command:{0}", dbCmd.CommandText);
                            }

                            dbCmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // Delete marks each row as deleted. The adapter's Update then sends one delete per
            // marked row to the source.
            foreach (DataRow row in DataSetToUpdate.Tables[0].Rows)
            {
                row.Delete();
            }
            UpdateDataSet(DataSetToUpdate, PrimaryRecordSet.GetDatabaseRecordSet(0).DbDataAdapter);
        }

        /// <summary>
        /// First tries a case-insensitive match on the full name, the column name or the display
        /// name, then asks the record set for that field's column number. Failing that, it looks
        /// for an alias with exactly this name and returns the column whose table-and-column
        /// display name equals the alias target. Returns -1 when nothing matches.
        /// </summary>
        private int FindFieldIndex(string fieldName, List<FieldName> fields)
        {
            FieldKey fieldKey = null;

            foreach (var realFieldName in fields)
            {
                if (string.Compare(realFieldName.ToString(), fieldName, true) != 0
                    && string.Compare(realFieldName.ColumnName, fieldName, true) != 0
                    && string.Compare(realFieldName.DisplayNameWithoutBrackets, fieldName, true) != 0)
                {
                    continue;
                }

                if (PrimaryRecordSet.FindField(realFieldName, out fieldKey))
                {
                    return fieldKey.ColumnNumber;
                }
            }

            if (PrimaryRecordSetData.Aliases != null)
            {
                // The alias name is compared case-sensitively, and aliases of any type are
                // considered here.
                var alias = PrimaryRecordSetData.Aliases.FirstOrDefault(x => x.Name == fieldName);

                for (int i = 0; i < PrimaryRecordSet.NumColumns && alias != null; i++)
                {
                    var columnName = PrimaryRecordSet.GetDatabaseRecordSet(0).GetColumnName(i);

                    if (columnName != null)
                    {
                        columnName = columnName.ShallowCopy();
                        columnName.RelevantPart = RelevantFieldNamePart.TableAndColumn;

                        if (columnName.DisplayName == alias.Target)
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Throws if the database interface cannot create a command builder for the adapter;
        /// otherwise it pushes the DataSet's changes through the adapter.
        /// </summary>
        private void UpdateDataSet(DataSet dataSet, DbDataAdapter dbDataAdapter)
        {
            AsyncFunctionInvoke<object>(() =>
            {
                if (PrimaryDatabaseInterface.CreateDbCommandBuilder(dbDataAdapter) == null)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_DatabaseIntegration_UpdatingRecordsNotSupported);
                }

                dbDataAdapter.Update(dataSet);

                return null;
            });
        }

        #endregion

        /// <summary>
        /// Without a token, the delegate runs inline. With a token, it runs through BeginInvoke,
        /// and the call waits for either the result or cancellation. On cancellation,
        /// OperationCanceledException is thrown while the delegate may still be running. Otherwise
        /// EndInvoke returns the result or rethrows the delegate's exception.
        /// </summary>
        private T AsyncFunctionInvoke<T>(Func<T> asyncDelegate)
        {
            if (CancelToken != null)
            {
                var asyncResult = asyncDelegate.BeginInvoke(null, null);
                WaitHandle.WaitAny(new[] { asyncResult.AsyncWaitHandle, CancelToken.Value.WaitHandle });
                CancelToken.Value.ThrowIfCancellationRequested();
                return asyncDelegate.EndInvoke(asyncResult);
            }
            return asyncDelegate.Invoke();
        }

        /// <summary>
        /// Joins quoted, escaped column names with ", ", without table prefixes. An empty input
        /// gives an empty string.
        /// </summary>
        private string GetFieldList(IEnumerable<FieldName> fieldNames)
        {
            StringBuilder sb = new StringBuilder();

            foreach (FieldName fieldName in fieldNames)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(fieldName.ColumnNameQuotedAndEscaped);
            }

            return sb.ToString();
        }

        private string GetParameterList(List<FieldName> fieldNames)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 1; i <= fieldNames.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.AppendFormat("@p{0}", i);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns a list of the same length and order as the input, replacing each name with its
        /// real field name when the record set reports one.
        /// </summary>
        private List<FieldName> GetRealFieldNames(List<FieldName> fields)
        {
            List<FieldName> result = new List<FieldName>();
            FieldName realFieldName;

            foreach (FieldName fieldName in fields)
            {
                PrimaryRecordSet.GetDatabaseRecordSet(0).GetRealFieldName(fieldName, out realFieldName);

                if (realFieldName != null)
                {
                    result.Add(realFieldName);
                }
                else
                {
                    result.Add(fieldName);
                }
            }

            return result;
        }

        private void WriteMessage(ActionMessageLevel level, string formatString, params Object[] args)
        {
            if (WriteMessageAction != null)
            {
                WriteMessageAction(level, formatString, args);
            }
        }

        /// <summary>
        /// Returns null when the interface or setup is missing, the connection does not open, no
        /// database handler exists for the type, or the statement fails to parse. The connection is
        /// disposed before returning.
        /// </summary>
        private SqlParserComponents ParseSQL(string searchCommand, bool isCustom)
        {
            if (PrimaryRecordSetData == null || PrimaryDatabaseInterface == null)
            {
                return null;
            }

            using (DbConnection dbConnection = PrimaryDatabaseInterface.CreateDbConnection())
            {
                var sqlParser = new SqlParserComponents(searchCommand,
                    dbConnection,
                    PrimaryDatabaseInterface.DatabaseType,
                    PrimaryDatabaseInterface.FieldStartQuoteChar,
                    PrimaryDatabaseInterface.FieldEndQuoteChar,
                    PrimaryDatabaseInterface.DataStartQuoteChar,
                    PrimaryDatabaseInterface.DataEndQuoteChar,
                    isCustom);

                if (!PrimaryDatabaseInterface.OpenDbConnection(dbConnection))
                {
                    return null;
                }

                Exception dbException;
                var dbdataBase = DatabaseFactory.CreateDatabase(PrimaryDatabaseInterface.DatabaseType);

                return dbdataBase != null && dbdataBase.ParseSelectStatement(sqlParser, out dbException) ? sqlParser : null;
            }
        }

        /// <summary>
        /// A Key alias with this exact name is first replaced by its target. If the result does not
        /// parse as a field name, a column-only FieldName with empty table parts is returned.
        /// </summary>
        private FieldName MapRealFieldName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            if (PrimaryRecordSetData.Aliases != null)
            {
                var alias = PrimaryRecordSetData.Aliases.FirstOrDefault(x => x.Type == AliasType.Key && x.Name == fieldName);

                if (alias != null)
                {
                    fieldName = alias.Target;
                }
            }

            FieldName realName;
            if (!DatabaseParser.ParseFieldName(fieldName, PrimaryDatabaseInterface.FieldStartQuoteChar, PrimaryDatabaseInterface.FieldEndQuoteChar, out realName) || realName == null)
            {
                return new FieldName("", "", fieldName, PrimaryDatabaseInterface.FieldStartQuoteChar, PrimaryDatabaseInterface.FieldEndQuoteChar);
            }

            realName.RelevantPart = RelevantFieldNamePart.TableAndColumn;
            return realName;
        }

        /// <summary>
        /// Full reading is needed when rows will be deleted or written back: for the all-records
        /// method, and for a value-change method with UpdateFieldAfterProcessing. Every other case,
        /// including null, uses Fetch.
        /// </summary>
        private static DatabaseReadMethod GetReadMethod(DbDetectionMethod detectionMethod)
        {
            DatabaseReadMethod readMethod = DatabaseReadMethod.Fetch;

            if ((detectionMethod is AllRecordsDbDetectionMethod)
                || (detectionMethod is FieldValueChangeDbDetectionMethod && (detectionMethod as FieldValueChangeDbDetectionMethod).UpdateFieldAfterProcessing))
            {
                readMethod = DatabaseReadMethod.Full;
            }
            return readMethod;
        }
        #endregion
    }
}
