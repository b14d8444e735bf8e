/*
 * Polls a database at a fixed interval and runs the integration's actions each time the query
 * returns rows. OnRun loops while KeepRunning. Each pass builds the connection setup from
 * ConnectionInfo with variables substituted and queries through SeagullDataRecordSet using the
 * configured detection method. It then publishes the rows and event time as variables, runs the
 * actions, and calls UpdateRecords only when the actions ran to completion. For the
 * field-increasing and timestamp detection methods, the detection state is read from and saved to
 * a property file. Connection and missing-table errors become warnings and polling continues,
 * while other record-set errors end the run with an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Framework.Serialization;
using Seagull.Data;
using Seagull.Data.Core;
using Seagull.Data.XmlSerialization;
using Seagull.Data.XmlSerialization.XmlSerializationUtility;
using System.Diagnostics;
using Seagull.Integrations.Actions;
namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents an integration that polls a database.  
    /// When a record is found, actions are run.
    /// </summary>
    [Serializable]
    [XmlRoot("DatabaseIntegration")]
    public class DatabaseIntegration : Integration, IRecordSetFieldsProvider
    {
        /// <summary>
        /// Cache behind FieldVariables. The ConnectionInfo setter clears it whenever the value
        /// actually changes.
        /// </summary>
        private List<VariableInfo> _fieldVariables = null;

        /// <summary>
        /// Gets the fields of this recordset provider.
        /// </summary>
        [XmlIgnore]
        public List<VariableInfo> FieldVariables
        {
            get
            {
                // Loaded lazily on first read. It stays null while ConnectionInfo is empty, and a
                // null result from the helper means the lookup is tried again on the next read.
                if (_fieldVariables == null && !string.IsNullOrEmpty(ConnectionInfo))
                {
                    _fieldVariables = SeagullDataHelper.GetTableFieldVariableList(ConnectionInfo);
                }
                return _fieldVariables;
            }
        }

        /// <summary>
        /// Gets the variable name of the recordset of this provider.
        /// </summary>
        [XmlIgnore]
        public string RecordSetVariableName
        {
            get
            {
                // Matches the runtime variable that OnRun fills with the returned data set on each
                // non-empty poll.
                return "EventData";
            }
        }

        public override List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
        {
            List<VariableInfo> varList = base.GetBuiltInVariableInfoList(includeRuntimeVariables);
            // Runtime variables are listed only on request; OnRun assigns both
            // DatabaseConnectionString and EventData on every poll.
            if (includeRuntimeVariables)
            {
                varList.Add(new VariableInfo("DatabaseConnectionString", typeof(string), ""));
                varList.Add(new VariableInfo("EventData", typeof(DbRecordSet), null));
            }
            return varList;
        }

        /// <summary>
        /// Provide a recordset which contains changed records based on the  mode
        /// in DatabaseIntegration class. Upon return of the records, the action 
        /// defined in DatabaseIntegration.Actions are run.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction integrationProperties)
        {
            var dbInteg = integrationProperties as DatabaseIntegration;
            var watch = new Stopwatch();
            // Saved detection state is restored once, before the loop, and only for the methods
            // that persist a last field value.
            if (dbInteg.PersistLastFieldValueNeeded)
            {
                var savedInteg = ReadPropertiesFromFile<DatabaseIntegration>();
                if (savedInteg != null)
                {
                    // The saved method replaces the configured one only if both its concrete type
                    // and its field name match. For example, switching from FieldIncreasing on Id
                    // to FieldTimestamp on Id, or to FieldIncreasing on OrderNo, ignores the saved
                    // state.
                    if (dbInteg.DetectionMethod.GetType() == savedInteg.DetectionMethod.GetType()
                        && dbInteg.DetectionMethod.FieldName == savedInteg.DetectionMethod.FieldName)
                    {
                        dbInteg.DetectionMethod = savedInteg.DetectionMethod;
                    }
                }
            }

            while (KeepRunning)
            {
                // Timing each pass lets the wait below subtract query and action time from
                // PollInterval.
                watch.Restart();
                // Setup is rebuilt on every pass, so variable substitution into ConnectionInfo
                // uses the current context values.
                var setupData = dbInteg.PrepareDatabaseSetupData(actionContext);
                // The setup is exposed twice: serialized as a string variable for actions, and as
                // an object under the connection name.
                actionContext.Variables["DatabaseConnectionString"] = Serializer.ToString(setupData);
                actionContext.Connections["Integration Connection"] = setupData;
                using (var recordSet = new SeagullDataRecordSet(setupData)
                {
                    CancelToken = CancelToken,
                    DetectionMethod = dbInteg.DetectionMethod,
                    WriteMessageAction = (level, format, args) =>
                    {
                        WriteMessage(actionContext, level, format, args);
                    },
                })
                {
                    recordSet.UpdateSelectStatementAsync();
                    // With no error on the primary record set, the data set is read; otherwise the
                    // branch below decides between a warning and a failure.
                    if (!recordSet.PrimaryRecordSet.HasError)
                    {
                        var rs = recordSet.GetDataSet();
                        // Only a non-empty first table triggers actions; an empty result skips
                        // straight to the wait.
                        if (rs != null && rs.Tables.Count > 0 && rs.Tables[0].Rows.Count > 0)
                        {
                            // Detection state is saved before the actions run, and a failed save
                            // is only logged as a warning.
                            if (dbInteg.PersistLastFieldValueNeeded && !dbInteg.SavePropertiesToFile())
                            {
                                WriteMessage(actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_DatabaseIntegration_CannotSavePropertyFile, dbInteg.DefaultPropertyFilePath);
                            }
                            actionContext.Variables["EventData"] = rs;
                            // Both values use local time from two separate DateTime.Now reads: the
                            // date is month/day/year without leading zeros, and the time is
                            // 24-hour hours without a leading zero followed by two-digit minutes
                            // and seconds.
                            actionContext.Variables["EventDate"] = DateTime.Now.ToString("M/d/yyyy");
                            actionContext.Variables["EventTime"] = DateTime.Now.ToString("H:mm:ss");
                            ThrowIfCanceled();

                            bool processedSuccessfully = false;
                            try
                            {
                                // Actions run on a clone of the context, while this loop keeps the
                                // original for the next poll.
                                RunActions(actionContext.Clone());
                                processedSuccessfully = Actions.RunSuccessfully;
                                // UpdateRecords is called only when the action set ran to
                                // completion, not merely when it ran without errors.
                                if (Actions.Status == IntegrationActionStatus.RanToCompletion)
                                {
                                    recordSet.UpdateRecords();
                                }
                            }
                            catch
                            {
                                // An exception from the actions is counted as a failed trigger and
                                // then rethrown, ending the loop.
                                processedSuccessfully = false;
                                throw;
                            }
                            finally
                            {
                                // The trigger count goes up exactly once per non-empty poll,
                                // whether the actions succeed, fail or throw.
                                IncreaseTriggerCount(processedSuccessfully);
                            }

                        }
                    }
                    else
                    {
                        string errMessage;
                        // The reported error text is preferred, and FormulateErrorMessage is used
                        // only when that text is empty.
                        if (!string.IsNullOrEmpty(recordSet.PrimaryRecordSet.ErrorMessage))
                        {
                            errMessage = recordSet.PrimaryRecordSet.ErrorMessage;
                        }
                        else
                        {
                            errMessage = recordSet.PrimaryRecordSet.FormulateErrorMessage();
                        }

                        string msg = string.Format(Properties.Resources.Msg_DatabaseIntegration_RecordsetError, DisplayName, recordSet.SelectCommandText, errMessage);
                        // Connection and missing table or field errors are logged and polling
                        // continues on the next pass; any other error code throws and stops the
                        // integration.
                        if (recordSet.PrimaryRecordSet.ErrorCode == DatabaseErrorCode.ConnectionError
                            || recordSet.PrimaryRecordSet.ErrorCode == DatabaseErrorCode.MissingTableOrField)
                        {
                            WriteMessage(actionContext, ActionMessageLevel.Warning, msg);
                        }
                        else
                        {
                            throw new InvalidIntegrationActionException(msg);
                        }
                    }
                }
                watch.Stop();
                // For example, with PollInterval 5000 and a pass taking 1200 ms, the wait is 3800
                // ms. A pass that takes 5000 ms or longer starts the next one without waiting.
                int waitMilliseconds = dbInteg.PollInterval - (int)watch.ElapsedMilliseconds;
                if (waitMilliseconds > 0 && KeepRunning)
                {
                    // Waiting on the cancel token's handle wakes early on cancellation, and
                    // ThrowIfCanceled then ends the run.
                    CancelToken.WaitHandle.WaitOne(waitMilliseconds);
                }
                ThrowIfCanceled();
            }

            return base.OnRun(actionContext, integrationProperties);
        }

        /// <summary>
        /// Performs custom validation for the specified object during calls to Validate().
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            // Connection info that contains variables can only be checked at run time. Otherwise
            // it must be non-empty and parse into exactly one simple record set.
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(ConnectionInfo))
            {
                if (string.IsNullOrWhiteSpace(ConnectionInfo))
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_NoConnectionInfo, DisplayName);
                }
                PrepareDatabaseSetupData();
            }
            // The constructor sets PollInterval to 0, so a new integration fails validation until
            // a positive interval is set.
            if (PollInterval <= 0)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_InvalidPollInterval, DisplayName, PollInterval);
            }
            if (DetectionMethod == null)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_DetectionMethodIsNull, DisplayName);
            }
            // Every detection method except AllRecords needs a field name to compare between
            // polls.
            if (!(DetectionMethod is AllRecordsDbDetectionMethod) && string.IsNullOrEmpty(DetectionMethod.FieldName))
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_DetectionFieldIsEmpty, DisplayName);
            }
        }

        private DatabaseSetupData PrepareDatabaseSetupData(ActionContext actionContext = null)
        {
            DatabaseSetupData setupData = null;
            // Any parsing exception is caught here and reported below as invalid connection info,
            // together with the raw ConnectionInfo.
            try
            {
                // Without a context, as during validation, the raw text is parsed and the
                // integration file folder passed in is empty.
                string xmlSetup = actionContext != null ? actionContext.Variables.SubstituteTwice(ConnectionInfo) : ConnectionInfo;
                setupData = SeagullDataRecordSet.CreateDatabaseSetupData
                (
                    xmlSetup,
                    actionContext != null ? actionContext.Variables["IntegrationFileFolder"] : string.Empty
                );
            }
            catch { }
            if (setupData == null || setupData.RecordSets.Count < 1)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_InvalidConnectionInfo, ConnectionInfo);
            }
            // Only a single record set is supported; several record sets, or one multi-record-set
            // entry, are rejected.
            if (setupData.RecordSets.Count > 1 || setupData.GetPrimaryRecordSetData() is MultiRecordSetData)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_DatabaseIntegration_MiltipleConnections, DisplayName);
            }

            return setupData;
        }

        private bool PersistLastFieldValueNeeded
        {
            get
            {
                // Only these two methods carry a last seen field value that is worth saving
                // between runs.
                return DetectionMethod is FieldIncreasingDbDetectionMethod
                    || DetectionMethod is FieldTimestampDbDetectionMethod;
            }
        }

        public DatabaseIntegration()
        {
            Name = Properties.Resources.DefaultValue_DatabaseIntegration_Name;
            PollInterval = 0;
            DetectionMethod = new AllRecordsDbDetectionMethod();
        }

        private SerializableString _connectionInfo = null;

        /// <summary>
        /// Gets or sets the connection information used to connect to the database and retrieve 
        /// changed records.
        /// </summary>
        [DefaultValue("")]
        [XmlElement]
        public SerializableString ConnectionInfo
        {
            get
            {
                return _connectionInfo;
            }
            set
            {
                // The comparison is case-sensitive, so a value that differs only in letter case is
                // stored and the cached fields are reset.
                if (string.CompareOrdinal(value, _connectionInfo) != 0)
                {
                    // only reset when there is a real change
                    _connectionInfo = value;
                    // Clearing the cache makes the next read of FieldVariables reload the fields
                    // from the new connection info.
                    _fieldVariables = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds to wait between each retrieval
        /// of changed record information.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int PollInterval { get; set; }

        /// <summary>
        /// Each concrete method gets its own element name, so XmlSerializer restores the right
        /// subtype when it reads the integration back.
        /// </summary>
        [XmlElement("DbDetectionMethod.AllRecords", typeof(AllRecordsDbDetectionMethod))]
        [XmlElement("DbDetectionMethod.FieldIncreasing", typeof(FieldIncreasingDbDetectionMethod))]
        [XmlElement("DbDetectionMethod.FieldTimestamp", typeof(FieldTimestampDbDetectionMethod))]
        [XmlElement("DbDetectionMethod.FieldValueChanged", typeof(FieldValueChangeDbDetectionMethod))]
        public DbDetectionMethod DetectionMethod { get; set; }

        /// <summary>
        /// Indicates whether the DetectionMethod property should be serialized.
        /// XmlSerializer looks for the method by the name 'ShouldSerialize' 
        /// followed by the property name to determine whether the property should be serialized. 
        /// </summary>
        public bool ShouldSerializeDetectionMethod()
        {
            var methodTest = DetectionMethod as AllRecordsDbDetectionMethod;
            // An AllRecords method is left out of the XML unless CopyToTable is set, and reading
            // it back then falls back to the constructor's AllRecords default. Every other method
            // is always written.
            return methodTest == null || methodTest.CopyToTable;
        }
    }
}
