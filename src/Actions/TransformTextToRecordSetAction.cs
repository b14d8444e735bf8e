/*
 * Loads delimited or fixed-width text into a record set and stores it in a workflow variable.
 * Validation checks that the connection info resolves to a Text-type connection, that the text
 * source passes DataTarget.Validate, and that a variable name is set. At run time the text comes
 * either from a file path or from a resolved value written to a temporary UTF-16 file. That path
 * is put into the connection string before the record set opens. FieldVariables caches the field
 * list read from ConnectionInfo, and the ConnectionInfo setter clears that cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Seagull.Data.Core;
using Seagull.Data.XmlSerialization;
using Seagull.Data.XmlSerialization.XmlSerializationUtility;
using Seagull.Framework.Integration;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Properties;
using Seagull.Data.TextFileClient;
using Seagull.Data.ClientBase;
using System.Text;

namespace Seagull.Integrations.Actions
{
    [Serializable, XmlRoot("TransformTextToRecordSetAction")]
    public class TransformTextToRecordSetAction : IntegrationAction, IRecordSetFieldsProvider
    {
        #region Fields

        /// <summary>
        /// Cached field list; null until FieldVariables first reads it with non-empty connection
        /// info, and reset to null whenever ConnectionInfo changes.
        /// </summary>
        private List<VariableInfo> _fieldVariables;
        private SerializableString _connectionInfo;

        #endregion

        #region Properties

        /// <summary>
        /// Field Variables list
        /// </summary>
        [XmlIgnore]
        public List<VariableInfo> FieldVariables
        {
            get
            {
                // With empty connection info nothing is cached and the getter returns null, so
                // callers must handle null.
                if (_fieldVariables == null && !string.IsNullOrEmpty((string)ConnectionInfo))
                {
                    _fieldVariables = SeagullDataHelper.GetTableFieldVariableList((string)ConnectionInfo);
                }
                return _fieldVariables;
            }
        }

        /// <summary>
        /// Ignores the unconditional flag and does not call the base list: the only output is the
        /// record set variable, and nothing is listed when its name is empty.
        /// </summary>
        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> list = new List<VariableInfo>();
            if (!string.IsNullOrEmpty(this.RecordSetVariableName))
                list.Add(new VariableInfo(this.RecordSetVariableName, typeof(DbRecordSet)));
            return list;
        }

        #endregion

        #region Methods

        /// <summary>
        /// On Validate
        /// </summary>
        protected override void OnValidate()
        {
            // Base checks run first, so their exceptions take precedence over the text-specific
            // ones below.
            base.OnValidate();

            try
            {
                DatabaseSetupData databaseSetupData = SeagullDataRecordSet.CreateDatabaseSetupData((string)this.ConnectionInfo, string.Empty);
                DatabaseErrorCode errorCode;
                string errorMessage;
                DatabaseConnectionData dbConnData = XmlSerializationUtility.GetDatabaseConnectionData(databaseSetupData.GetPrimaryRecordSetData().Connection, databaseSetupData.DatabaseConnections, "", out errorCode, out errorMessage);
                // A connection that cannot be resolved (null) is reported the same way as one of
                // any non-Text type.
                if (dbConnData == null || dbConnData.Type != Seagull.Data.Core.ConnectionType.Text)
                {
                    throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecordSetAction_NoTextDatabase, this.DisplayName);
                }
            }
            catch (InvalidIntegrationActionException)
            {
                // Rethrown unchanged so the specific "not a text database" message is not replaced
                // by the generic one in the next catch.
                throw;
            }
            catch
            {
                // Any other failure while parsing or resolving the connection info is reported as
                // invalid connection info, and the original exception is dropped.
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecordSetAction_InvalidConnectionInfo, this.DisplayName);
            }

            try
            {
                DataTarget.Validate(this.Text);
            }
            catch
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecordSetAction_TextSourceIsEmpty, this.DisplayName);
            }

            if (string.IsNullOrEmpty(RecordSetVariableName))
            {
                throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecordSetAction_EmptyRecordSetVariableName, this.DisplayName);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            TransformTextToRecordSetAction prop = actionCopy as TransformTextToRecordSetAction;
            string filePathName = string.Empty;

            bool tmpFileExists = false;
            TextFileDbConnectionStringBuilder connectionString = null;

            try
            {
                DatabaseSetupData databaseSetupData = SeagullDataRecordSet.CreateDatabaseSetupData((string)this.ConnectionInfo, string.Empty);
                // Rejects a missing Text, or an inline (non-file) source whose value is null,
                // empty or whitespace; a file source passes even if its path is blank.
                if (prop.Text == null
                    || (!(prop.Text.DataSystem is FileDataSystem)
                    && string.IsNullOrWhiteSpace((string)prop.Text.Value)))
                {
                    throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecordSetAction_TextSourceIsEmpty, this.DisplayName);
                }

                // Defaults to the UTF-16 code page because inline text is written to the temporary
                // file with Encoding.Unicode.
                int filedataCodePage = Encoding.Unicode.CodePage;
                if (prop.Text.DataSystem is FileDataSystem)
                {
                    FileDataSystem fileSettings = prop.Text.DataSystem as FileDataSystem;
                    // The path has variable references substituted twice, so a variable whose
                    // value itself contains a reference is expanded too.
                    filePathName = actionContext.Variables.SubstituteTwice(fileSettings.File.Path);
                    filedataCodePage = fileSettings.Encoding.ToCodePage();
                }

                // Check to see if something should be retrieved
                if (string.IsNullOrEmpty(filePathName))
                {
                    string value = prop.Text.ToStringValue(actionContext.Variables, 2, CancelToken);

                    // Cancellation is checked after the possibly slow value resolution and before
                    // anything is written to disk.
                    this.ThrowIfCanceled();
                    try
                    {
                        filePathName = this.SaveToTemporaryFile(value);
                        // Set only after the save succeeds; the finally block uses it so that only
                        // files created here are deleted.
                        tmpFileExists = true;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecrodSetAction_FailedReason, this.DisplayName, ex.Message);
                    }
                }

                if (!string.IsNullOrEmpty(filePathName))
                {
                    DatabaseErrorCode errorCode;
                    string errorMessage;
                    DatabaseConnectionData dbConnData = XmlSerializationUtility.GetDatabaseConnectionData(databaseSetupData.GetPrimaryRecordSetData().Connection, databaseSetupData.DatabaseConnections, "", out errorCode, out errorMessage);
                    // Any error message fails the run, even when connection data was also
                    // returned.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        throw new ActionException(errorMessage);
                    }

                    // Starts from the configured connection string and replaces only the path,
                    // keeping its delimiter, header and width settings.
                    connectionString = new TextFileDbConnectionStringBuilder(dbConnData.ConnectionString)
                    {
                        PathName = filePathName,
                    };
                    // A non-positive code page leaves the connection string's own code page in
                    // place.
                    if (filedataCodePage > 0)
                    {
                        connectionString.CodePage = filedataCodePage;
                    }

                    // Writes the rebuilt string back so the record set created from
                    // databaseSetupData below reads this file.
                    dbConnData.ConnectionString = connectionString.ConnectionString;
                }

                using (SeagullDataRecordSet dataRecordSet = new SeagullDataRecordSet(databaseSetupData))
                {
                    dataRecordSet.CancelToken = CancelToken;
                    // Routes the record set's progress and error messages into this action's
                    // message output for the current context.
                    dataRecordSet.WriteMessageAction = (ActionMessageLevel level, string format, object[] args) =>
                    {
                        WriteMessage(actionContext, level, format, args);
                    };

                    if (dataRecordSet.PrimaryRecordSet.HasError)
                    {
                        string errorMessage;
                        if (!string.IsNullOrEmpty(dataRecordSet.PrimaryRecordSet.ErrorMessage))
                        {
                            errorMessage = dataRecordSet.PrimaryRecordSet.ErrorMessage;
                        }
                        else
                        {
                            // Used when the record set reports an error without a message text.
                            errorMessage = dataRecordSet.PrimaryRecordSet.FormulateErrorMessage();
                        }

                        throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_TextToRecrodSetAction_FailedReason, this.DisplayName, errorMessage);
                    }


                    if (!string.IsNullOrEmpty(prop.RecordSetVariableName))
                    {
                        var dataSet = dataRecordSet.GetDataSet();
                        // The layout settings are copied only when a connection string was built
                        // here, so the stored data set carries the same delimitation and field
                        // widths that were used to read it.
                        if (dataSet != null && connectionString != null)
                        {
                            dataSet.Delimitation = connectionString.Delimitation;
                            dataSet.Delimiter = connectionString.Delimiter;
                            dataSet.FirstRecordIsHeader = connectionString.FirstRecordIsHeader;
                            dataSet.FieldWidth = connectionString.FieldWidth;
                        }
                        actionContext.Variables[prop.RecordSetVariableName] = dataSet;
                    }
                }
            }
            finally
            {
                if (tmpFileExists && !string.IsNullOrEmpty(filePathName))
                {
                    // A user-supplied file is never deleted; only the temporary copy is removed,
                    // even when an exception left the run early.
                    File.Delete(filePathName);
                }
            }

            return base.OnRun(actionContext, actionCopy);
        }

        /// <summary>
        /// Save Result to File
        /// </summary>
        /// <param name="textOut"></param>
        private string SaveToTemporaryFile(string textOut)
        {
            // Path.GetTempFileName already creates an empty file, so OpenOrCreate opens that file
            // rather than creating a new one.
            string tempFilePath = Path.GetTempFileName();

            using (FileStream fileStream = File.Open(tempFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // Encoding.Unicode writes a byte-order mark followed by UTF-16LE text, matching
                // the default code page chosen in OnRun. Disposing the writer flushes it and
                // closes the stream.
                using (var unicodeStream = new StreamWriter(fileStream, Encoding.Unicode))
                {
                    unicodeStream.Write(textOut);
                }
            }

            return tempFilePath;
        }

        #endregion

        public TransformTextToRecordSetAction()
        {
            // Empty connection info leaves FieldVariables null until a connection is configured.
            this.ConnectionInfo = (SerializableString)"";
            this.Text = new DataTarget()
            {
                Value = (SerializableString)"",
            };
            // Matches the DefaultValue attribute below, so the XML serializer omits this attribute
            // unless it has been changed.
            this.RecordSetVariableName = "EventData";
        }

        [XmlElement()]
        [DefaultValue("")]
        public SerializableString ConnectionInfo
        {
            get { return _connectionInfo; }
            set
            {
                // The comparison ignores case: a value differing only in case is not stored and
                // does not clear the cached fields.
                if (string.Compare((string)value, (string)_connectionInfo, true) != 0)
                {
                    _connectionInfo = value;
                    _fieldVariables = null;
                }
            }
        }
        [XmlElement()]
        public DataTarget Text
        {
            get;
            set;
        }
        [XmlAttribute()]
        [DefaultValue("EventData")]
        public string RecordSetVariableName
        {
            get;
            set;
        }
        /// <summary>
        /// Serializer hook: the Text element is written only when its data system or its value
        /// would itself be serialized.
        /// </summary>
        private bool ShouldSerializeText() { return this.Text != null && (this.Text.ShouldSerializeDataSystem() || this.Text.ShouldSerializeValue()); }
    }
}
