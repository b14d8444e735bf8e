/*
 * Static helpers around database record sets. They run each record set's command as a non-query,
 * with optional cancellation, and list field names or field variables with first-row values from a
 * connection string. They also detect single-table field lists and auto-increment columns, and
 * root relative database file paths at a base directory. Both field-list methods use IsSingleTable
 * to decide whether names include the schema. The non-query path resolves each record set's
 * connection, builds a database interface, and reports problems through the optional WriteMessage
 * callback.
 */
using System;
using System.Collections.Generic;
using Seagull.Framework.Extensions;
using Seagull.Data;
using Seagull.Data.XmlSerialization.XmlSerializationUtility;
using Seagull.Data.XmlSerialization;
using Seagull.Data.Core;
using System.Data.Common;
using System.Data;
using System.IO;
using System.Threading;
using Seagull.Framework.Diagnostics;
using Seagull.Framework.ExInterop;
using WindowsIdentity = System.Security.Principal.WindowsIdentity;
using WindowsImpersonationContext = System.Security.Principal.WindowsImpersonationContext;
using WindowsPrincipal = System.Security.Principal.WindowsPrincipal;
using WindowsBuiltInRole = System.Security.Principal.WindowsBuiltInRole;
using Seagull.Data.Databases;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace Seagull.Integrations.Integrations
{
  public class SeagullDataHelper
  {
    /// <summary>
    /// Callback for progress and error reporting; args fill the placeholders in message.
    /// </summary>
    public delegate void WriteMessage(ActionMessageLevel messageLevel, string message, params object[] args);

    /// <summary>
    /// Record sets run in order. A missing connection or an unknown connection type skips that
    /// record set with an error message, while database exceptions propagate and stop the remaining
    /// ones. Cancellation throws OperationCanceledException.
    /// </summary>
    public static void ExecuteCommandNoQuery(DatabaseSetupData databaseSetupData, CancellationToken? cancelToken = null, WriteMessage WriteMessage = null)
    {
      foreach (RecordSetData recordSetData in databaseSetupData.RecordSets)
      {
        DatabaseErrorCode errorCode;
        string errorMessage;

        // Looks up the record set's named connection among the setup's connections; the error code
        // and message outputs go unused here.
        DatabaseConnectionData dbConnectionData = XmlSerializationUtility.GetDatabaseConnectionData(recordSetData.Connection,
                                                                                                    databaseSetupData.DatabaseConnections,
                                                                                                    "",
                                                                                                    out errorCode,
                                                                                                    out errorMessage);
        if (dbConnectionData == null)
        {
          // Error: Record set data '{0}' has no associated database connection.
          if (WriteMessage != null)
            WriteMessage(ActionMessageLevel.Error, Properties.Resources.Msg_Database_NoAssociatedConnection, recordSetData.Name);
          continue;
        }

        DatabaseInterface dbInterface = DatabaseInterfaceFactory.CreateDatabaseInterface(dbConnectionData, recordSetData);
        if (dbInterface == null)
        {
          // Error: "{0}" - invalid connection type "{1}".
          if (WriteMessage != null)
            WriteMessage(ActionMessageLevel.Error, Properties.Resources.Msg_Database_UnknownDBConnectionType, recordSetData.Name, dbConnectionData.Type);
          continue;
        }

        // The connection and command are disposed per record set, after the background work has
        // finished or been waited on.
        using (DbConnection dbConnection = dbInterface.CreateDbConnection())
        {
          AsyncFunctionDelegate asyncFunctionDelegate = null;
          using (DbCommand dbCommand = dbConnection.CreateCommand())
          {
            dbCommand.Connection = dbConnection;
            dbCommand.CommandText = recordSetData.SelectCommand.Command;
            if (WriteMessage != null)
              WriteMessage(ActionMessageLevel.Trace, "Executing SQL command:'{0}'", dbCommand.CommandText);
            // The result stays -1 when the connection fails to open, so nothing is reported for
            // that record set.
            int result = -1;
            // With a token, opening and executing run on a pool thread through BeginInvoke while
            // this thread waits for completion or cancellation. On cancellation it cancels the
            // command, waits for the pool thread to finish, then throws OperationCanceledException.
            if (cancelToken.HasValue)
            {
              if (asyncFunctionDelegate == null)
              {
                // The closure captures this iteration's connection and command, and returning null
                // signals that the connection did not open.
                asyncFunctionDelegate = () =>
                {
                  if (dbInterface.OpenDbConnection(dbConnection))
                  {
                    return dbCommand.ExecuteNonQuery();
                  }
                  return null;
                };
              }

              IAsyncResult asyncResult = asyncFunctionDelegate.BeginInvoke(null, null);
              // Returns as soon as either the command finishes or the token is cancelled.
              WaitHandle.WaitAny(new WaitHandle[] { asyncResult.AsyncWaitHandle, cancelToken.Value.WaitHandle });
              if (cancelToken.Value.IsCancellationRequested && !asyncResult.IsCompleted)
              {
                try { dbCommand.Cancel(); } catch { }
                // Waiting here keeps the pool thread from still using the command when the using
                // blocks dispose it. Its exception is swallowed because cancellation is reported
                // instead.
                try { asyncFunctionDelegate.EndInvoke(asyncResult); } catch { }
              }
              //exit this function if we get cancelled
              cancelToken.Value.ThrowIfCancellationRequested();
              // EndInvoke rethrows any exception raised while opening or executing on the pool
              // thread.
              object asyncValue = asyncFunctionDelegate.EndInvoke(asyncResult);
              // ExecuteNonQuery can itself return -1 when a statement has no row count, and that
              // value is not reported either.
              result = asyncValue != null ? (int)asyncValue : -1;
            }
            else
            {
              if (dbInterface.OpenDbConnection(dbConnection))
              {
                result = dbCommand.ExecuteNonQuery();
              }
            }
            if (WriteMessage != null && result >= 0)
              WriteMessage(ActionMessageLevel.Info, Properties.Resources.Msg_Database_ExecutedSQLResult, result);
          }
        }
      } // of foreach (RecordSetData recordSetData in databaseSetupData.RecordSets)
    }

    /// <summary>
    /// This function is used for retrieving Integration variables.
    /// </summary>
    /// <param name="connectionInfo"></param>
    /// <returns></returns>
    public static List<string> GetTableFieldList(string connectionInfo)
    {
      List<string> result = new List<string>();

      // Exceptions are swallowed, and the list returned then holds whatever names were added
      // before the failure.
      try
      {
        if (!string.IsNullOrEmpty(connectionInfo))
        {
          using (SeagullDataRecordSet seagullDataRecordSet = new SeagullDataRecordSet(connectionInfo, ""))
          {
            // No null or error check is made here, so a missing primary record set throws and the
            // catch returns an empty list.
            List<FieldName> fieldNameList = seagullDataRecordSet.PrimaryRecordSet.GetFieldNames();
            bool singleTable = IsSingleTable(fieldNameList);
            // With fields from one table, names show table and field. With several tables, the
            // schema is added so fields from different tables stay apart.
            RelevantFieldNamePart fieldNamePart = singleTable ? RelevantFieldNamePart.TableFieldName : RelevantFieldNamePart.SchemaTableFieldName;
            foreach (FieldName fieldName in fieldNameList)
            {
              fieldName.RelevantPart = fieldNamePart;
              result.Add(fieldName.DisplayNameWithoutBrackets);
            }
          }
        }
        return result;
      }
      catch
      {
      }

      return result;
    }

    /// <summary>
    /// Builds string variables named as in GetTableFieldList, valued from the first row read. Every
    /// field gets an empty value when no row comes back, and any exception leaves the list as built
    /// so far.
    /// </summary>
    public static List<VariableInfo> GetTableFieldVariableList(string connectionInfo)
    {
      List<VariableInfo> result = new List<VariableInfo>();

      try
      {
        if (!string.IsNullOrEmpty(connectionInfo))
        {
          List<FieldName> fieldNames;
          using (SeagullDataRecordSet seagullDataRecordSet = new SeagullDataRecordSet(connectionInfo, ""))
          {
            if (seagullDataRecordSet.PrimaryRecordSet != null && !seagullDataRecordSet.PrimaryRecordSet.HasError)
            {
              DataTable schemaTable = seagullDataRecordSet.PrimaryRecordSet.GetSchema(out fieldNames);
              bool singleTable = IsSingleTable(fieldNames);
              RelevantFieldNamePart fieldNamePart = singleTable ? RelevantFieldNamePart.TableFieldName : RelevantFieldNamePart.SchemaTableFieldName;
              DataRow row = seagullDataRecordSet.PrimaryRecordSet.ReadNextRow(schemaTable, fieldNames);
              int fieldIndex = 0;
              foreach (FieldName fieldName in fieldNames)
              {
                fieldName.RelevantPart = fieldNamePart;
                // The code relies on row columns following the field-name order, so the n-th field
                // takes column n.
                string value = row != null ? row[fieldIndex++].ToString() : string.Empty;
                result.Add(new VariableInfo(fieldName.DisplayNameWithoutBrackets, typeof(string), value));
              }
            }
          }
        }
      }
      catch
      {
      }

      return result;
    }

    /// <summary>
    /// Counts changes of TableName between consecutive fields and stops at the second change. For
    /// example, tables A, A, B give false, A, A gives true, and a null list gives false.
    /// </summary>
    public static bool IsSingleTable(List<FieldName> fields)
    {
      if (fields == null)
        return false;

      int tableCount = 0;
      string currentTable = string.Empty;
      foreach (FieldName fieldName in fields)
      {
        if (fieldName.TableName != currentTable)
          // new table
          if (++tableCount > 1)
            return false; // no need to keep checking
          else
            currentTable = fieldName.TableName;
      }
      return tableCount == 1;
    }

    /// <summary>
    /// The signature run in the background by ExecuteCommandNoQuery; it returns the boxed row count
    /// or null.
    /// </summary>
    private delegate object AsyncFunctionDelegate();

    /// <summary>
    /// Fills only the schema, without reading data. primaryKey comes from the first schema table
    /// and stays an empty array when the adapter is null or no table results. Returns true as soon
    /// as any column of that table auto-increments.
    /// </summary>
    public static bool HasIdentityColumn(DbDataAdapter dbDataAdapter, out System.Data.DataColumn[] primaryKey)
    {
      primaryKey = new DataColumn[] { };
      if (dbDataAdapter != null)
      {
        DataSet schemaDataSet = new DataSet();
        DataTable[] resultSchemaTables = dbDataAdapter.FillSchema(schemaDataSet, SchemaType.Source);
        if (resultSchemaTables != null && resultSchemaTables.Length > 0)
        {
          primaryKey = resultSchemaTables[0].PrimaryKey;

          foreach (DataColumn column in resultSchemaTables[0].Columns)
          {
            if (column.AutoIncrement)
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// for Access files, if the FileName is just the file name without directory, resolve it as a 
    /// relative path referring to the current project directory
    /// </summary>
    /// <param name="databaseSetupData"></param>
    /// <param name="baseDirectory"></param>
    public static void ResolveRelativeDBFileName(DatabaseSetupData databaseSetupData, string baseDirectory)
    {
      foreach (DatabaseConnectionData dbConnection in databaseSetupData.DatabaseConnections)
      {
        // A temporary interface, built with an empty select command, is used only to read and
        // rewrite this connection's file name.
        DatabaseInterface dbInterface = DatabaseInterfaceFactory.CreateDatabaseInterface(dbConnection, new SelectCommandData());
        if (dbInterface != null && !string.IsNullOrWhiteSpace(dbInterface.FileName))
        {
          if (!Path.IsPathRooted(dbInterface.FileName))
          {
            // For example, base directory C:\Proj and file data.mdb become C:\Proj\data.mdb.
            // Rooted paths and connections with no file name are left as they are.
            dbInterface.FileName = Path.Combine(baseDirectory, dbInterface.FileName);
            // The rebuilt connection string is written back because dbInterface is local, and
            // changing it alone leaves the setup data untouched.
            dbConnection.ConnectionString = dbInterface.ConnectionString;
          }
        }
      }
    }
  }
}
