/*
 * Runs a configured PowerShell command in a new runspace and captures its results, with Out-String
 * added to the pipeline so every result arrives as text. In synchronous mode, data-ready handlers
 * copy output and error text into shared buffers. A state handler sets a ManualResetEvent once the
 * pipeline is Stopped, Completed or Failed, and OnRun waits on that event, the cancel token or the
 * timeout before copying the text into context variables and result properties. In asynchronous
 * mode no output handlers are attached, and a thread-pool wait on the same event releases the
 * pipeline later. DisposePowerShell is the one teardown path for success, failure and asynchronous
 * completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;
using Seagull.Repository.Helpers;

namespace Seagull.Integrations.Actions
{
    #region PowerShell Command Action
    /// <summary>
    /// A integration action for running a PowerShell command.
    /// </summary>
    [Serializable]
    [XmlRoot("PowerShellCommandAction")]
    public class PowerShellCommandAction : IntegrationAction
    {
        #region Variables
        /// <summary>
        /// Built once in the static constructor: a drive letter, colon, backslash, one run of word
        /// characters, then any trailing backslashes. For "Z:\Reports\x.csv" it captures only
        /// "Z:\Reports\", so only the first folder segment is passed to the resolver.
        /// </summary>
        private static string _regexFilePathPattern;
        /// <summary>
        /// Used both to name the capture group in the pattern and to read that group back from each
        /// match, so the two always agree.
        /// </summary>
        private static string _regexGroupName;
        #endregion

        #region Intialize
        /// <summary>
        /// Class default constructor is required by XML Serialization.
        /// </summary>
        public PowerShellCommandAction()
        {
            // The XML serializer creates the object through this constructor and then overwrites
            // only the values found in the XML. Properties equal to their DefaultValue are not
            // written out, so these defaults must match the attributes for a saved action to load
            // back the same.
            InitializeProperties_PowerShellCommandAction();
        }

        /// <summary>
        /// Sets the default values of the action properties.
        /// </summary>
        public void InitializeProperties_PowerShellCommandAction()
        {
            // A non-null empty target, so code that reads Command before configuration does not
            // start from null.
            Command = new DataTarget();
            Asynchronous = false;
            LogCommandOutput = true;
            // 300000 ms is 5 minutes and matches the DefaultValue attribute on ExecuteTimeout.
            ExecuteTimeout = 300000; // 5 minutes

            Name = Resources.DefaultValue_PowerShellCommandAction_Name;
            // Derived from Name, so it must follow the Name assignment above.
            TypeName = MakeActionTypeName(Name);
            // These three names match the DefaultValue attributes and the fallbacks OnRun uses
            // when a name is blank.
            CommandOutputVariable = "ShellCommandOutput";
            CommandErrorVariable = "ShellCommandErrors";
            CommandExceptionVariable = "ShellCommandExceptions";
        }
        #endregion

        #region Properties

        #region Proprietary Action Properties

        /// <summary>
        /// Command to run.
        /// </summary>
        [XmlElement]
        public DataTarget Command { get; set; }

        /// <summary>
        /// Gets or sets flag determining if command run asynchronously or not.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Asynchronous { get; set; }

        /// <summary>
        /// Gets or sets flag determining if log command output or not.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool LogCommandOutput { get; set; }

        /// <summary>
        /// Gets or sets the command execution timeout value in milliseconds.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(300000)]
        public int ExecuteTimeout { get; set; }

        /// <summary>
        /// Gets or sets the variable name of command output.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("ShellCommandOutput")]
        public string CommandOutputVariable { get; set; }

        /// <summary>
        /// Gets or sets the variable name of command error.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("ShellCommandErrors")]
        public string CommandErrorVariable { get; set; }

        /// <summary>
        /// Gets or sets the variable name of command runtime exception.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("ShellCommandExceptions")]
        public string CommandExceptionVariable { get; set; }
        #endregion
        #endregion

        /// <summary>
        /// Runs once before the first static member access, so the pattern is ready before
        /// ReplaceMappedDrivePath uses it.
        /// </summary>
        static PowerShellCommandAction()
        {
            _regexGroupName     = "filePath";
            // The verbatim string keeps "\\" as a regex-escaped literal backslash and "\w+" as
            // word characters; the group name is placed into the (?'name'...) syntax.
            _regexFilePathPattern = string.Format(@"(?'{0}'[a-zA-Z]:\\\w+\\*)", _regexGroupName);
        }

        /// <summary>
        /// Replaces the specified mapped drive name in command with the UNC path.
        /// </summary>
        /// <param name="command"></param>
        /// <remarks>The mapped drive can only be resolved by a process has access to interactive desktop session. PowerShell is running as Windows Service, it is lack of interactive desktop session, it cannot see mapped drives.</remarks>
        /// <returns></returns>
        public static string ReplaceMappedDrivePath(string command)
        {
            // Session 0 is the Windows non-interactive services session. Any other session can see
            // mapped drives, so the command is returned unchanged.
            if (Process.GetCurrentProcess().SessionId != 0)
                return command; // it has interactive desktop session, running as Console or from interactive desktop

            // else it cannot find mapped drives that created in interactive sessions
            foreach (Match match in Regex.Matches(command, _regexFilePathPattern))
            {
                // The named group holds the matched text; the check below skips empty captures.
                var originalPath = match.Groups[_regexGroupName].Value;
                if (!string.IsNullOrWhiteSpace(originalPath))
                {
                    // Only paths the resolver actually changes, compared case-insensitively, are
                    // substituted. string.Replace swaps every occurrence at once, so later matches
                    // of the same path find nothing left to replace.
                    var uncPath = MappedDriveResolver.ResolveToUNC(originalPath);
                    if (!uncPath.Equals(originalPath, StringComparison.CurrentCultureIgnoreCase))
                        command = command.Replace(originalPath, uncPath);
                }
            }

            // Matches come from the original text, so a substituted UNC path is never rescanned.
            return command;
        }

        #region Override Methods

        /// <summary>
        /// Release resources used by PowerShell.
        /// </summary>
        /// <param name="runSpace"></param>
        /// <param name="pipeline"></param>
        /// <param name="onOutputDataReady"></param>
        /// <param name="onErrorDataReady"></param>
        /// <param name="onStateChanged"></param>
        /// <param name="pipelineFinished"></param>
        private void DisposePowerShell(System.Management.Automation.Runspaces.Runspace runSpace, Pipeline pipeline,
            EventHandler onOutputDataReady, EventHandler onErrorDataReady,
            EventHandler<PipelineStateEventArgs> onStateChanged, ManualResetEvent pipelineFinished)
        {
            // Cleanup

            if (pipeline != null)
            {
                // Requests a stop and gives the state handler up to 500 ms to set the event, then
                // continues either way. Handlers are detached before Dispose so they are not
                // invoked again after the pipeline is released.
                pipeline.StopAsync();
                pipelineFinished.WaitOne(500);
                pipeline.Output.DataReady -= onOutputDataReady;
                pipeline.Error.DataReady -= onErrorDataReady;
                pipeline.StateChanged -= onStateChanged;
                pipeline.Dispose();
            }

            // The runspace is disposed after the pipeline it created.
            if (runSpace != null)
                runSpace.Dispose();
        }

        /// <summary>
        /// Handles one DataReady event. The sender is cast to the reader, whatever records are
        /// pending are drained, they are logged at Info when log is set, and the raw text is
        /// appended to the shared output buffer.
        /// </summary>
        private void WritePipelineOutputMessage<T>(object sender, StringBuilder cacheOutput, bool log, ActionContext actionContext)
        {
            var message = ReadAllPipelineMessages<T>(sender as PipelineReader<T>);
            if (!string.IsNullOrEmpty(message))
            {
                if (log)
                    WriteMessage(actionContext, ActionMessageLevel.Info, message.TrimStart('\r', '\n'));

                // Locking on the buffer itself serializes appends from the output and error
                // handlers, which both write to cacheOutput.
                lock (cacheOutput) { cacheOutput.Append(message); }
            }
        }

        /// <summary>
        /// Error text goes into both buffers, so the output variable holds output and errors
        /// together while the error variable holds errors alone.
        /// </summary>
        private void WritePipelineErrorMessage<T>(object sender, StringBuilder cacheError, StringBuilder cacheOutput, bool log, ActionContext actionContext)
        {
            // Each lock is taken and released separately below, never nested.
            var message = ReadAllPipelineMessages<T>(sender as PipelineReader<T>);
            if (!string.IsNullOrEmpty(message))
            {
                if (log)
                    WriteMessage(actionContext, ActionMessageLevel.Error, message.TrimStart('\r', '\n'));

                lock (cacheError) { cacheError.Append(message); }
                lock (cacheOutput) { cacheOutput.Append(message); }
            }
        }

        /// <summary>
        /// Returns null when the sender is not the expected reader type, when no records are
        /// pending, or when cancellation arrives mid-loop, in which case any partial text is
        /// discarded.
        /// </summary>
        private string ReadAllPipelineMessages<T>(PipelineReader<T> reader)
        {
            if (reader == null) return null;

            // NonBlockingRead returns what is already buffered without waiting for more data.
            var dataRecords = reader.NonBlockingRead();
            if (dataRecords.Count == 0) return null;
            var messages = new StringBuilder();
            foreach (var m in dataRecords)
            {
                if (CancelToken.IsCancellationRequested)
                    return null;

                // Output records are strings wrapped by Out-String; error records are appended
                // through their own ToString.
                messages.Append(m.ToString());
            }

            return messages.ToString();
        }

        /// <summary>
        /// An ArgumentNullException from DataTarget.Validate is reported as an empty command, and
        /// any other exception as an invalid one with its message. A binary target is rejected even
        /// after it passes validation.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            try
            {
                DataTarget.Validate(Command);
            }
            catch (ArgumentNullException)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_PowerShellCommandAction_CommandIsEmpty, DisplayName);
            }
            catch (Exception exception)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_PowerShellCommandAction_CommandIsInvalid, DisplayName, exception.Message);
            }

            if (Command.IsBinary)
                throw new InvalidIntegrationActionException(Resources.Msg_PowerShellCommandAction_InvalidDataTarget, DisplayName);
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction taskProperties)
        {
            // Settings are read from taskProperties, not from this instance.
            var properties = taskProperties as PowerShellCommandAction;
            Runspace runSpace = null;
            Pipeline pipeline = null;
            EventHandler onOutputDataReady = null;
            EventHandler onErrorDataReady = null;
            EventHandler<PipelineStateEventArgs> onStateChanged = null;
            var outputData = new StringBuilder();
            var errorData = new StringBuilder();
            var pipelineFinished = new ManualResetEvent(false);
            // Blank variable names fall back to the same defaults the constructor sets.
            var outputVariableName = string.IsNullOrWhiteSpace(properties.CommandOutputVariable) ? "ShellCommandOutput" : properties.CommandOutputVariable;
            var errorVariableName  = string.IsNullOrWhiteSpace(properties.CommandErrorVariable)  ? "ShellCommandErrors" : properties.CommandErrorVariable;
            var exceptionVariableName = string.IsNullOrWhiteSpace(properties.CommandExceptionVariable) ? "ShellCommandExceptions" : properties.CommandExceptionVariable;

            // All three values are reset to empty before running, so a previous run's text does
            // not remain, and asynchronous runs leave them empty.
            actionContext.Variables[errorVariableName] = string.Empty;
            actionContext.Response.Result.Properties[errorVariableName] = string.Empty;
            actionContext.Response.Result.Properties[outputVariableName] = string.Empty;
            actionContext.Variables[outputVariableName] = string.Empty;
            actionContext.Response.Result.Properties[exceptionVariableName] = string.Empty;
            actionContext.Variables[exceptionVariableName] = string.Empty;
            string commandText;

            try
            {
                runSpace = RunspaceFactory.CreateRunspace();
                runSpace.Open();
                // Command text is resolved against the current variables before any mapped drive
                // is rewritten.
                commandText = properties.Command.ToStringValue(actionContext.Variables, CancelToken);
                pipeline = runSpace.CreatePipeline(ReplaceMappedDrivePath(commandText));
                // Out-String converts objects to formatted text so the readers receive strings.
                pipeline.Commands.Add("Out-String");  // turn output objects to string
                // Captured by the state handler below and updated from the pipeline's thread;
                // OnRun reads it after the wait.
                var pipelineState = PipelineState.NotStarted;

                onOutputDataReady = (sender, e) => WritePipelineOutputMessage<PSObject>(sender, outputData, properties.LogCommandOutput, actionContext);
                onErrorDataReady = (sender, e) => WritePipelineErrorMessage<object>(sender, errorData, outputData, properties.LogCommandOutput, actionContext);

                onStateChanged = delegate(object sender, PipelineStateEventArgs e)
                {
                    // Failed stores the reason's message in the exception variable in both modes,
                    // which is why GetOutputVariableInfoList lists that variable unconditionally.
                    pipelineState = e.PipelineStateInfo.State;
                    if (pipelineState == PipelineState.Failed)
                    {
                        actionContext.Response.Result.Properties[exceptionVariableName] = e.PipelineStateInfo.Reason.Message;
                        actionContext.Variables[exceptionVariableName] = e.PipelineStateInfo.Reason.Message;
                    }

                    if (pipelineState == PipelineState.Stopped || pipelineState == PipelineState.Completed || pipelineState == PipelineState.Failed)
                        pipelineFinished.Set();
                };

                pipeline.StateChanged += onStateChanged;
                // In asynchronous mode no output or error is captured or logged.
                if (!properties.Asynchronous)
                {
                    pipeline.Output.DataReady += onOutputDataReady;
                    pipeline.Error.DataReady  += onErrorDataReady;
                }

                pipeline.InvokeAsync();
                // Closing input tells the pipeline no input objects will be written to it.
                pipeline.Input.Close();
                if (!properties.Asynchronous)
                {
                    // WaitAny returns 0 when the pipeline finishes, 1 on cancellation, or
                    // WaitTimeout once ExecuteTimeout milliseconds pass (300000 by default).
                    var waitResult = WaitHandle.WaitAny(new WaitHandle[] { pipelineFinished, CancelToken.WaitHandle }, properties.ExecuteTimeout);

                    // Buffers are copied before the timeout check, so partial output still reaches
                    // the variables when a TimeoutException follows.
                    var strValue = outputData.ToString();
                    if (!string.IsNullOrWhiteSpace(strValue))
                    {
                        actionContext.Response.Result.Properties[outputVariableName] = strValue;
                        actionContext.Variables[outputVariableName] = strValue;
                    }

                    // From here strValue holds the error text, which the Completed branch below
                    // tests.
                    strValue = errorData.ToString();
                    if (!string.IsNullOrWhiteSpace(strValue))
                    {
                        actionContext.Response.Result.Properties[errorVariableName] = strValue;
                        actionContext.Variables[errorVariableName] = strValue;
                    }
                    if (waitResult == WaitHandle.WaitTimeout)
                        throw new TimeoutException(string.Format(Resources.Msg_PowerShellCommandAction_ProcessTimeout, properties.ExecuteTimeout));

                    // A pipeline that completes while having written error records is still
                    // treated as a failure, with the error text in the message.
                    if (pipelineState == PipelineState.Completed)
                    {
                        if (!string.IsNullOrWhiteSpace(strValue))
                            throw new Exception(string.Format(Resources.Msg_PowerShellCommandAction_ExecutedFailedDetails, commandText, strValue));

                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_PowerShellCommandAction_ExecutedSucceeded, commandText);
                    }
                    else if (pipeline.PipelineStateInfo.State == PipelineState.Failed)
                    {
                        if (properties.LogCommandOutput && pipeline.PipelineStateInfo.Reason != null)
                            WriteMessage(actionContext, ActionMessageLevel.Error, pipeline.PipelineStateInfo.Reason.Message);
                        
                        throw pipeline.PipelineStateInfo.Reason == null
                            ? new Exception(string.Format(Resources.Msg_PowerShellCommandAction_ExecutedFailed, commandText))
                            : new Exception(string.Format(Resources.Msg_PowerShellCommandAction_ExecutedFailedDetails, commandText, pipeline.PipelineStateInfo.Reason.Message));
                    }

                    ThrowIfCanceled();

                    // Disposal runs here in synchronous mode. In asynchronous mode the pipeline
                    // and runspace are released once the pipeline reaches a final state.
                    DisposePowerShell(runSpace, pipeline, onOutputDataReady, onErrorDataReady, onStateChanged, pipelineFinished);
                }
                else
                {
                    // A one-shot wait with no timeout: the callback disposes everything once the
                    // state handler sets the event.
                    ThreadPool.RegisterWaitForSingleObject(pipelineFinished,
                        (state, timedOut) => DisposePowerShell(runSpace, pipeline, onOutputDataReady, onErrorDataReady, onStateChanged, pipelineFinished),
                        null, System.Threading.Timeout.Infinite, true);
                }
            }
            catch
            {
                // Every exception, including the timeout and failure exceptions thrown above,
                // releases the pipeline and runspace before being rethrown unchanged.
                DisposePowerShell(runSpace, pipeline, onOutputDataReady, onErrorDataReady, onStateChanged, pipelineFinished);
                throw;
            }

            return base.OnRun(actionContext, taskProperties);
        }

        /// <summary>
        /// Returns a list of VariableInfo object that contains information of
        /// the variables to be output by this integration action.
        /// </summary>
        /// <param name="unconditional">
        /// True if result variables are secured even though restoring will be never
        /// executed by skipping condition or <see cref="ExecutionMode.Volatile" /> mode.
        /// </param>
        /// <returns></returns>
        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            // The base list is requested with false, whatever unconditional is.
            var variableInfoList = base.GetOutputVariableInfoList(false); // Restoration settings have not been implemented yet
            // Output and error text are only filled in synchronous mode, so they are listed then
            // or when unconditional is set.
            if (!Asynchronous || unconditional) // output varialbes only valid for synchorous mode
            {
                if (!string.IsNullOrWhiteSpace(CommandOutputVariable))
                    variableInfoList.Add(new VariableInfo(CommandOutputVariable, typeof(string)));

                if (!string.IsNullOrWhiteSpace(CommandErrorVariable))
                    variableInfoList.Add(new VariableInfo(CommandErrorVariable, typeof(string)));
            }

            // Listed in both modes because the state handler can set it either way.
            if (!string.IsNullOrWhiteSpace(CommandExceptionVariable))
                variableInfoList.Add(new VariableInfo(CommandExceptionVariable, typeof(string)));
                
            return variableInfoList;
        }
        #endregion
    }
    #endregion
}
