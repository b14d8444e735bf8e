/*
 * Turns a BarTender-style command line into a BTXML script and submits it as a print task to a
 * print scheduler on the local machine or on a named server. OnRun drives the whole flow. It may
 * first rewrite the command line to point at a temporary file holding event data. It then
 * substitutes variables, validates the command line, converts it with
 * BtCommandLineToBtXmlTransformer and runs a BtXmlAction. When waiting is enabled, it also records
 * the status and response variables, raises failures and deletes requested data files.
 * GetOutputVariableInfoList advertises the variables that OnRun writes, keyed on the same
 * WaitForCompletion flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Seagull.Data.BarTenderAsync;
using IO = System.IO;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Services.PrintScheduler;
using Properties = Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{

    /// <summary>
    /// Action for executing Command Line command.
    /// </summary>
    [Serializable]
    [XmlRoot("BarTenderCommandLineAction")]
    public class
        BarTenderCommandLineAction : PrintActionBase
    {

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public
            BarTenderCommandLineAction()
        {
            // The DefaultValue attributes below only tell XmlSerializer which values it may omit;
            // they assign nothing, so the real defaults come from this call.
            InitializeProperties_BarTenderCommandLineAction();
        }

        /// <summary>
        /// Assigns default values to properties with non-simple defaults.
        /// </summary>
        public
            void
            InitializeProperties_BarTenderCommandLineAction()
        {
            // Fresh DataTarget and FileTarget instances let OnRun read CommandLine.Value and
            // DatabaseFile.FileSystem without null checks on a newly constructed action.
            CommandLine = new DataTarget();
            PrintServer = String.Empty;
            Name = Properties.Resources.DefaultValue_CommandLinePrintAction_Name;
            // TypeName is derived from the localized default name, so both start out consistent.
            TypeName = MakeActionTypeName(Name);

            DatabaseFile = new FileTarget();
            DatabaseFileEncoding = ActionTextEncoding.WindowsDefault;
            // These values match the DefaultValue attributes. XmlSerializer omits attributes equal
            // to their default and never sets missing ones, so an omitted attribute keeps the
            // value assigned here; changing one side alone would alter deserialized actions.
            CommandResponseVariable = "Response";
            IsInteractive = false;
            // With ResendFailedJobs true, this default gives the print task one retry (see the
            // assignment near the end of OnRun).
            MaximumRetriesOnEngineFailure = 1;
            ResendFailedJobs = true;
        }

        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the command line for (ex: bartend.exe /F=&lt;FILEPATH&gt; /P /C=C:\data.txt /D=C:\data.txt
        /// </summary>
        [XmlElement]
        public
            DataTarget
            CommandLine
        {
            // OnRun casts Value to string and honours SubstituteVariables before any validation.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the address of the computer running BarTender.
        /// </summary>
        /// <remarks>When blank, the local computer name is used.</remarks>
        [XmlAttribute]
        [DefaultValue("")]
        public
            string
            PrintServer
        {
            // May contain variables, which are substituted at run time, and may carry a port or
            // instance name that SimpleAddressParser separates out.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Data file.
        /// </summary>
        [XmlElement]
        public
            FileTarget
            DatabaseFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the encoding of the data file.
        /// </summary>
        [XmlElement]
        [DefaultValue(ActionTextEncoding.WindowsDefault)]
        public
            ActionTextEncoding
            DatabaseFileEncoding
        {
            // Converted with ToSystemTextEncoding and handed to the transformer as
            // DatabaseTextFileEncoding.
            get;
            set;
        }

        /// <summary>
        /// Get or sets the variable name to output the command response.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("Response")]
        public
            string
            CommandResponseVariable
        {
            // A blank name disables both the response variable and its entry in the result
            // properties.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the print task runs as an interactive task.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public
            bool
            IsInteractive
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum number of times to resubmit the job on BarTender engine failure.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1)]
        public
            int
            MaximumRetriesOnEngineFailure
        {
            // Used only while ResendFailedJobs is true; otherwise the print task gets zero
            // retries.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether to resend failed jobs.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public
            bool
            ResendFailedJobs
        {
            get;
            set;
        }

        #endregion Properties

        #region Properties - Internal

        /// <summary>
        /// The four internal values are read from this instance in OnRun and copied into the
        /// transformer or the default document folder lookup.
        /// </summary>
        internal
            bool
            CommandLineIsFromIntegrationScript
        {
            get;
            set;
        }
        internal
            string
            IntegrationScriptDataFileContent
        {
            get;
            set;
        }
        internal
            string
            IntegrationScriptDataFileName
        {
            get;
            set;
        }
        /// <summary>
        /// Passed to GetDefultBtwDocumentFolder to choose the default document folder for the
        /// transform.
        /// </summary>
        internal
            FileDataSystem
            IntegrationScriptFileDataSystem
        {
            get;
            set;
        }

        #endregion Properties - Internal

        #region Overrides

        /// <summary>
        /// Executes the integration action.
        /// </summary>
        /// <param name="actionContext">The action context.</param>
        /// <param name="actionProperties">The action properties.</param>
        /// <returns>Updated context</returns>
        protected
            override
            ActionContext
            OnRun(
                ActionContext actionContext,
                IntegrationAction actionProperties
                )
        {
            // Checked before any file is written or any task is submitted.
            ThrowIfCanceled();

            // Access the action properties
            var
                actionProperties_BarTender =
                    actionProperties as BarTenderCommandLineAction;
            // Print server, encoding, interactivity, return flags and response settings are read
            // from actionProperties. Retry settings, DatabaseFile and the integration-script
            // values are read from this instance.
            if ( actionProperties_BarTender == null )
            {
                throw new InvalidOperationException();
            }

            // Determine whether to save event data to a file
            var
                commandLine =
                    EnsureEventDataFile(
                        (string)actionProperties_BarTender.CommandLine.Value,
                        actionContext);

            // Substitute variables
            if ( actionProperties_BarTender.CommandLine.SubstituteVariables )
            {
                // Substitute action variables twice (this is done to bypass limitations of the DataTarget class).
                commandLine = actionContext.Variables.SubstituteTwice(commandLine);
            }

            // Validate the command line
            ValidateCommandLine(commandLine);

            // Argument checking
            if ( !String.IsNullOrWhiteSpace( commandLine ) )
            {
                // Get the print server address
                var
                    printServerAddress =
                        GetPrintServerAddress(actionProperties_BarTender.PrintServer);

                // Substitute variables for print server
                printServerAddress =
                    actionContext.Variables.Substitute(printServerAddress);

                // The address is split into server name, port and instance. The port and instance
                // are applied below only when present.
                SimpleAddressParser
                    serverInfo =
                        new SimpleAddressParser(printServerAddress);

                // Save the command line to a placeholder variable
                actionContext.Variables["CommandLine"] = commandLine;

                // Transform the commnad line to an native BTXML string
                var
                    transformer =
                        new BtCommandLineToBtXmlTransformer
                        {
                            ReturnPrintData = actionProperties_BarTender.ReturnPrintData,
                            ReturnLabelData =
                                actionProperties_BarTender.ReturnLabelData,
                            ReturnPrintSummary =
                                actionProperties_BarTender.ReturnPrintSummary,
                            ReturnChecksum =
                                actionProperties_BarTender.ReturnChecksum,
                            CommandLineIsFromIntegrationScript =
                                this.CommandLineIsFromIntegrationScript,
                            IntegrationScriptDataFileContent =
                                this.IntegrationScriptDataFileContent,
                            IntegrationScriptDataFileName =
                                this.IntegrationScriptDataFileName,
                            DatabaseTextFileEncoding =
                                actionProperties_BarTender
                                .DatabaseFileEncoding.ToSystemTextEncoding()
                        };
                // The variable-substituted file system is kept on the transformer and reused after
                // success to resolve the data file to delete.
                transformer
                    .FileSystem =
                        this.DatabaseFile.FileSystem
                        .Substitute( actionContext.Variables );
                // The resulting folder is passed to Transform as the default BTW document
                // location.
                Seagull.Repository.RepositoryFolder
                    defaultBtwDocumentLocation =
                        GetDefultBtwDocumentFolder(
                            actionContext.Variables,
                            IntegrationScriptFileDataSystem );

                // Filled by Transform. Its DatabaseConnection settings decide which extra file, if
                // any, is deleted after a successful job.
                BarTenderCommandLineOptions
                    barTenderCommandLineOptions;
                // The BTXML result is also exposed as the CommandLineBTXMLScript variable for
                // later actions.
                var
                    xmlCommandLine =
                        transformer
                        .Transform(
                            commandLine,
                            defaultBtwDocumentLocation,
                            out barTenderCommandLineOptions );

                // Save the BTXML script to a placeholder variable
                actionContext.Variables["CommandLineBTXMLScript"] = xmlCommandLine;

                // Create print task
                var
                    printTask =
                        new Seagull.Services.PrintScheduler.BtXmlAction
                        {
                            XmlString = xmlCommandLine,
                            ServerName = serverInfo.ServerName,
                            ID = GUID,
                            Name = this.Name,
                            IsInteractiveTask = actionProperties_BarTender.IsInteractive,
                            InteractiveUserName = GetInteractiveUser(),
                            UseImpersonation = true
                        };

                // A port of zero or less leaves the print task's own default port in place.
                if ( serverInfo.ServerPort > 0 )
                {
                    printTask.PortNumber = serverInfo.ServerPort;
                }

                if ( !String.IsNullOrWhiteSpace( serverInfo.InstanceName ) )
                {
                    printTask.InstanceName = serverInfo.InstanceName;
                }

                // For example, ResendFailedJobs true with MaximumRetriesOnEngineFailure 3 allows 3
                // retries; ResendFailedJobs false gives 0 whatever the property holds.
                printTask.MaximumRetriesOnEngineFailure =
                    ResendFailedJobs
                        ? MaximumRetriesOnEngineFailure
                        : 0;

                // Run submits the task and observes CancelToken. The submitted message below is
                // logged before any waiting, so it appears even for jobs that later fail.
                printTask.Run( CancelToken );

                WriteMessage(
                    actionContext,
                    ActionMessageLevel.Info,
                    Properties.Resources.Msg_BarTenderCommandLineSubmitted,
                    commandLine,
                    printServerAddress);


                // If not waiting for completion, return immediately.
                if ( !actionProperties_BarTender.WaitForCompletion )
                {
                    // Without waiting, neither the response variable nor PrintJobMessages is
                    // written, which matches GetOutputVariableInfoList listing them only when
                    // WaitForCompletion is set.
                    SetResultStatus(actionContext, PrintActionResult.Submitted);
                    return
                        base.OnRun(actionContext, actionProperties);
                }

                // Wait for the print job to complete.
                printTask.Wait( CancelToken );
                // A cancel that arrives during Wait throws here, before any results are processed.
                ThrowIfCanceled();

                // Handle the results
                var
                    printResults = printTask.Result;
                // The status is recorded before the switch below, so it is set even when a failure
                // or cancel exception follows.
                SetResultStatus(
                    actionContext,
                    GetPrintActionResultFromStatus(printResults.Status)
                    );
                // The response is stored for every waited outcome, including failed jobs.
                AddResultCommandResponse(
                    actionContext,
                    printResults.XmlResponse,
                    actionProperties_BarTender.CommandResponseVariable);
                // Every waited run starts PrintJobMessages as an empty list before
                // ResultMessageHandling receives the context.
                actionContext.Variables["PrintJobMessages"] = new List<PrintMessage>();
                // The formatted message carries the command line and server address.
                // ResultMessageHandling's return value becomes the default failure text.
                var
                    resultMessage =
                        ResultMessageHandling(
                            actionContext,
                            printResults,
                            String.Format( Properties.Resources.Msg_BarTenderCommandLineAction_PrintScheduler_Exception, commandLine, printServerAddress ) );
                // Statuses other than Canceled, Failed and Success fall through without throwing
                // or cleaning up.
                switch ( printResults.Status )
                {
                    case Seagull.Services.PrintScheduler.ActionStatus.Canceled:
                        // A scheduler-side cancel surfaces as the standard cancellation exception,
                        // the same as a local cancel.
                        throw new OperationCanceledException();
                    case Seagull.Services.PrintScheduler.ActionStatus.Failed:
                        // Starts from the handled result message, with null mapped to an empty
                        // string.
                        string
                            errorMessage =
                                String.IsNullOrEmpty(resultMessage)
                                    ? String.Empty
                                    : resultMessage;
                        // An exception on the result replaces that message. For example, an
                        // ActionException with ErrorCode 12 and Message "Timeout" yields "12 :
                        // Timeout"; any other exception contributes only its Message.
                        if ( printResults.Exception != null )
                        {
                            var
                                ex =
                                    printResults.Exception
                                    as Seagull.Services.PrintScheduler.ActionException;
                            errorMessage =
                                ex != null ? ex.ErrorCode + " : " + ex.Message : printResults.Exception.Message;
                        }
                        // The message is reported under the general failure resource with this
                        // action's DisplayName.
                        throw
                            new ActionException(
                                Properties.Resources.Msg_Action_GeneralFailure,
                                this.DisplayName, errorMessage);
                    case Seagull.Services.PrintScheduler.ActionStatus.Success:
                        {
                            // Cleanup IDoc file or ASCII data file if needed
                            string
                                extraFileToDelete = null;
                            // At most one file is deleted, and an IDoc takes precedence. If an
                            // IDoc is set but DeleteIDoc is false, the ASCII data file is checked
                            // next.
                            if ( !String.IsNullOrWhiteSpace( barTenderCommandLineOptions.DatabaseConnection.IDoc ) &&
                                 barTenderCommandLineOptions.DatabaseConnection.DeleteIDoc )
                            {
                                extraFileToDelete =
                                    barTenderCommandLineOptions
                                    .DatabaseConnection.IDoc;
                            }
                            else if ( !String.IsNullOrWhiteSpace( barTenderCommandLineOptions.DatabaseConnection.DatabaseFile ) &&
                                      barTenderCommandLineOptions.DatabaseConnection.DeleteASCIIDataFile )
                            {
                                extraFileToDelete =
                                    barTenderCommandLineOptions
                                    .DatabaseConnection.DatabaseFile;
                            }
                            if ( !String.IsNullOrWhiteSpace( extraFileToDelete ) )
                            {
                                // Resolved through the transformer's file system settings, or with
                                // null settings when it has no file system.
                                var
                                file =
                                    Repository.RepositoryFile
                                    .FromPath(
                                        extraFileToDelete,
                                        transformer.FileSystem == null
                                            ? null
                                            : transformer.FileSystem.Settings);
                                // Missing files are skipped, so an earlier deletion by someone
                                // else does not cause a failure.
                                if ( file != null && file.Exists() )
                                {
                                    file.Delete();
                                }
                            }

                            // Logged only for the Success status, after any cleanup.
                            WriteMessage(
                                actionContext,
                                ActionMessageLevel.Info,
                                Properties.Resources.Msg_BarTenderBatchAction_Succesful,
                                this.DisplayName);

                            break;
                        }
                }
            }
            // Reached after Success or an unlisted status, and also when the command line is blank
            // after substitution.
            return
                base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Returns a list of VariableInfo objects containing information about the variables that get
        /// output by this action.
        /// </summary>
        /// <param name="unconditional">Gets whether unconditional variables are unsed</param>
        /// <returns>the list of all variables output by this action</returns>
        public
            override
            List<VariableInfo>
            GetOutputVariableInfoList(
                bool unconditional)
        {
            // The base list is always built with false, whatever value of unconditional was passed
            // in.
            var
                v = base.GetOutputVariableInfoList(false);
            // Passing unconditional lists the wait-only variables even when WaitForCompletion is
            // off, for example to show every possible output.
            if ( WaitForCompletion ||
                unconditional )
            {
                if ( !String.IsNullOrWhiteSpace( this.CommandResponseVariable ) )
                {
                    v.Add(new VariableInfo(
                        CommandResponseVariable,
                        typeof( string ),
                        null));
                }

                // Matches the empty list that OnRun assigns on every waited run.
                v.Add(new VariableInfo(
                    "PrintJobMessages",
                    typeof( List<PrintMessage> ),
                    null));
            }
            // make sure it is always setted at the end of method
            v.Add(new VariableInfo(
                    "PrintJobStatus",
                    typeof( PrintActionResult ),
                    null));

            // PrintJobStatus is always the last entry, whichever branch ran above.
            return v;
        }

        #endregion Overrides

        #region Methods

        /// <summary>
        /// Runs the base validation first, then relies only on IsValid throwing; any return value
        /// it has is not used.
        /// </summary>
        private
            void
            ValidateCommandLine(string commandLine)
        {
            // Action validation
            base.OnValidate();

            try
            {
                BtCommandLineToBtXmlTransformer.IsValid( commandLine );
            }
            catch ( ArgumentNullException )
            {
                throw new InvalidIntegrationActionException(
                    Properties.Resources.Msg_BarTenderCommandLineAction_CommandLineNotDefined,
                    this.DisplayName);
            }
            catch ( Exception e )
            {
                // Checks the configured CommandLine property rather than the substituted argument,
                // so a defined command line that substitutes to blank is reported as invalid
                // rather than as undefined.
                if ( String.IsNullOrWhiteSpace( (string)CommandLine ) )
                {
                    throw new InvalidIntegrationActionException(
                        Properties.Resources.Msg_BarTenderCommandLineAction_CommandLineNotDefined,
                        this.DisplayName);
                }

                throw new InvalidIntegrationActionException(
                    Properties.Resources.Msg_BarTenderCommandLineAction_CommandLineIsInvalid,
                    this.DisplayName,
                    e.Message);
            }
        }

        /// <summary>
        /// Returns an empty string for blank input. When the command line has /D="tag" or
        /// /IDoc="tag" (IDoc matched case-insensitively) using the FilePath variable tag, and
        /// EventData is set while FilePath is empty, the event data is written to a temp file,
        /// every occurrence of the tag is replaced with that path, and /DD is appended.
        /// </summary>
        private
            string
            EnsureEventDataFile(
                string commandLine,
                ActionContext actionContext)
        {
            if ( String.IsNullOrWhiteSpace( commandLine ) )
            {
                return
                    String.Empty;
            }

            // Check F or IDoc switch /D
            var
                eventDataTag =
                    VariableNames.GetVariableWithTags( "FilePath", true );
            Regex
                regexForDSwitch =
                    new Regex( @"/[D|d]\s*=\s*""" + eventDataTag + @"""" );
            Regex
                regexForIDocSwitch =
                    new Regex( @"/(?i)idoc(?-i)\s*=\s*""" + eventDataTag + @"""" );
            if ( regexForDSwitch.IsMatch( commandLine ) || regexForIDocSwitch.IsMatch( commandLine ) )
            {
                string
                    eventDataTagPlaceholder =
                        null;

                // Both conditions must hold: a non-empty FilePath means a real file already
                // exists, so no temp file is made.
                if ( !String.IsNullOrEmpty( actionContext.Variables[ "EventData" ] ) &&
                    String.IsNullOrEmpty( actionContext.Variables[ "FilePath" ] ) )
                {
                    // Create event data from available tags
                    eventDataTagPlaceholder =
                        SaveDataToTempFile( actionContext.Variables[ "EventData" ] );

                    // If the temp write failed, the command line keeps its original tag unchanged.
                    if ( !String.IsNullOrEmpty( eventDataTagPlaceholder ) )
                    {
                        // Update the command line itself, so we can proceed further.
                        commandLine =
                            commandLine.Replace( eventDataTag, eventDataTagPlaceholder );

                        // The IndexOf search is case-sensitive, so /DD is appended only when that
                        // exact text is absent.
                        commandLine =
                            commandLine.IndexOf( "/DD" ) < 0
                                ? commandLine + " /DD"
                                : commandLine;
                    }
                }
            }
            return
                commandLine;
        }

        /// <summary>
        /// GetTempFileName creates an empty file, which is then overwritten as UTF-16 with a
        /// byte-order mark. Any exception yields an empty string, which EnsureEventDataFile treats
        /// as "leave the command line alone". The file is not removed here.
        /// </summary>
        private
            string
            SaveDataToTempFile(string data)
        {
            try
            {
                var
                    filePath =
                        System.IO.Path.GetTempFileName();
                using ( var
                            fileStream =
                                new FileStream(
                                    filePath,
                                    FileMode.Create,
                                    FileAccess.Write) )
                {
                    TextWriter
                        textWriter =
                            new StreamWriter( fileStream, System.Text.Encoding.Unicode );
                    textWriter.Write( data );
                    textWriter.Close();
                }

                return
                    filePath;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// A null or empty argument yields the local machine name. Otherwise the method returns
        /// this instance's PrintServer property, not the argument.
        /// </summary>
        private
            string
            GetPrintServerAddress(string printServer)
        {
            if (String.IsNullOrEmpty( printServer ))
            {
                return System.Environment.MachineName;
            }
            else
            {
                return PrintServer;
            }
        }

        /// <summary>
        /// Writes the same response to the context variables and to the result properties, so it is
        /// visible through both; nothing is written when the variable name is blank.
        /// </summary>
        private static
            void
            AddResultCommandResponse(ActionContext result, string commandResponse, string responseVariableName)
        {
            if (!String.IsNullOrWhiteSpace( responseVariableName ))
            {
                result.Variables[responseVariableName] = commandResponse;
                result.Response.Result.Properties[ responseVariableName ] = commandResponse;
            }
        }
        #endregion
    }
}
