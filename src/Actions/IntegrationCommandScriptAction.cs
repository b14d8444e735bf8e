/*
 * Runs a small line-based script of %COMMAND% tokens against the action's variables, and at design
 * time scans the same script to predict which variables it will output. OnRun renders the Script
 * target to text and reads it one line at a time. ParseCommandAndArgument splits each line into an
 * uppercased command token and its argument. ProcessLine substitutes variables into the argument
 * and dispatches to the %SET%, %ECHO%, %RUN%/%MIN%, %WAIT% and %BTW% handlers, stopping at %END%.
 * OnRun stores the run-time property copy in a field that ExecuteBTW later reads, so ExecuteBTW
 * depends on OnRun having assigned it first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Serialization;
using Seagull.Framework.Tracing;
using Seagull.Framework.Tracing.Compatibility;
using Seagull.Framework.Win32;
using Seagull.Framework.Win32.Credentials;
using Seagull.Framework.Win32.Shell;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// The class is XML-serialized; the DefaultValue attributes below match the values set in
    /// InitializeProperties_IntegrationCommandScriptAction, so values equal to them are left out of
    /// the XML and restored by the constructor.
    /// </summary>
    [Serializable]
    [XmlRoot("IntegrationCommandScriptAction")]
    public class IntegrationCommandScriptAction : PrintActionBase
    {
        #region Properties
        [XmlElement]
        public DataTarget Script { get; set; }

        [XmlElement]
        public ActionCredentials BTCommandLineCredentials { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsInteractive { get; set; }

        [XmlAttribute]
        [DefaultValue(1)]
        public int MaximumRetriesOnEngineFailure { get; set; }

        [XmlAttribute]
        [DefaultValue(true)]
        public bool ResendFailedJobs { get; set; }
        #endregion

        #region Constructor
        public IntegrationCommandScriptAction()
        {
            InitializeProperties_IntegrationCommandScriptAction();
            // Credentials are created here so that a new action always has a non-null object to
            // hand to %BTW%.
            BTCommandLineCredentials = new ActionCredentials();
        }
        #endregion

        #region Method
        /// <summary>
        /// Holds the run-time copy of the properties, assigned in OnRun; ExecuteBTW reads its
        /// settings from this copy rather than from this instance.
        /// </summary>
        private IntegrationCommandScriptAction _actionCopy;

        /// <summary>
        /// Command tokens include both percent signs; ParseCommandAndArgument uppercases the token
        /// before comparing, so "%set%" also matches.
        /// </summary>
        private const string ScriptCmdSet = "%SET%";
        private const string ScriptCmdEcho = "%ECHO%";
        private const string ScriptCmdWait = "%WAIT%";
        private const string ScriptCmdRun = "%RUN%";
        private const string ScriptCmdMin = "%MIN%";

        private const string ScriptCmdBtw = "%BTW%";

        private const string ScriptCmdEnd = "%END%";
        /// <summary>
        /// Marks both the start and the end of a command token.
        /// </summary>
        private const char EscTag = '%';

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            _actionCopy = actionProperties as IntegrationCommandScriptAction;

            // Variables are substituted while the script is rendered, and each argument is
            // substituted again in ProcessLine with the variables as they stand when that line
            // runs, so a %SET% value is visible to later lines.
            string script = _actionCopy.Script.ToStringValue(actionContext.Variables, CancelToken);

            // A blank script only produces a warning; the action still completes through the base
            // OnRun.
            if (string.IsNullOrWhiteSpace(script))
            {
                WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_IntegrationCommandScriptAction_ScriptEmpty, DisplayName);
                return base.OnRun(actionContext, actionProperties);
            }

            string line;
            using (StringReader reader = new StringReader(script))
            {
                // Cancellation is checked before every line is read. The loop ends at the end of
                // the text or when ProcessLine returns false for %END%, and lines after that are
                // never parsed.
                do
                {
                    ThrowIfCanceled();
                    line = reader.ReadLine();

                } while (line != null && ProcessLine(line, actionContext, script));
            }

            return base.OnRun(actionContext, actionProperties);
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            // An ArgumentNullException from Validate is reported as an empty script; any other
            // failure is reported as an invalid script with the underlying message.
            DataTarget dataTarget = Script;
            try
            {
                DataTarget.Validate(dataTarget);
            }
            catch (ArgumentNullException)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_IntegrationCommandScriptAction_ScriptEmpty, DisplayName);
            }
            catch (Exception exception)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_IntegrationCommandScriptAction_ScriptIsInvalid, DisplayName, exception.Message);
            }
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> variableInfoList = base.GetOutputVariableInfoList(false); // Do not return unconditional list, which result in nested call has no end.

            if (Script == null)
            {
                return variableInfoList;
            }

            // This runs at design time with no ActionContext. Passing null to
            // ParseCommandAndArgument makes it tolerate malformed lines instead of throwing, and
            // an exception anywhere still returns the entries gathered so far.
            try
            {
                string script = Script.ToStringValue(GetDesignTimeVariables(), CancelToken);
                if (string.IsNullOrEmpty(script))
                {
                    return variableInfoList;
                }

                using (StringReader reader = new StringReader(script))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        KeyValuePair<string, string>? kvp = null;
                        try
                        {
                            ActionContext unusedActionContext = null;
                            kvp = ParseCommandAndArgument(line, unusedActionContext);
                            if (!kvp.HasValue)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue; // ignore design time validation exception.
                        }

                        string command = kvp.Value.Key;
                        string argument = string.IsNullOrWhiteSpace(kvp.Value.Value) ? string.Empty : (Variables as VariableDictionary).Substitute(kvp.Value.Value);
                        // Only %BTW% and %SET% add entries. %BTW% adds the outputs of a waiting
                        // BarTenderCommandLineAction, and %SET% adds a string variable unless its
                        // name is predefined, with the value run through SubstituteTwice. Other
                        // commands, including the empty token from a line with no closing percent
                        // sign, add nothing.
                        switch (command)
                        {
                            case ScriptCmdBtw:
                                BarTenderCommandLineAction btwAction = new BarTenderCommandLineAction { WaitForCompletion = true };
                                variableInfoList.AddRange(btwAction.GetOutputVariableInfoList(unconditional));
                                break;
                            case ScriptCmdSet:
                                KeyValuePair<string, string>? nameValuePair = ParseSetCmdLineArgument(argument);
                                if (nameValuePair != null)
                                {
                                    string variableName = nameValuePair.Value.Key;
                                    string variableValue = nameValuePair.Value.Value;
                                    if (!VariableNames.IsPredefinedVariableName(variableName))
                                    {
                                        variableValue = (Variables as VariableDictionary).SubstituteTwice(variableValue);
                                        variableInfoList.Add(new VariableInfo(variableName, typeof(string), variableValue));
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch
            {
                // ignore design time validation exception.
            }

            return variableInfoList;
        }

        /// <summary>
        /// Returns true to keep reading and false only for %END%; blank lines also return true.
        /// Unknown tokens, including the empty token from a line with no closing percent sign,
        /// throw ActionException with the line text.
        /// </summary>
        private bool ProcessLine(string line, ActionContext actionContext, string inputScript)
        {
            KeyValuePair<string, string>? kvp = ParseCommandAndArgument(line, actionContext);
            if (!kvp.HasValue)
            {
                return true;
            }

            string command = kvp.Value.Key;
            string argument = kvp.Value.Value;
            argument = actionContext.Variables.Substitute(argument);
            switch (command)
            {
                case ScriptCmdBtw:
                    ExecuteBTW(argument, actionContext, inputScript);
                    break;

                case ScriptCmdSet:
                    ExecuteSET(argument, actionContext);
                    break;

                case ScriptCmdEcho:
                    {
                        // %ECHO% writes the substituted argument as an Info message. Passing it
                        // through "{0}" makes it a format argument rather than the format string,
                        // so braces in the text print literally.
                        string message = string.Format("{0}", argument);
                        WriteMessage(actionContext, ActionMessageLevel.Info, message);
                    }
                    break;

                case ScriptCmdRun:
                case ScriptCmdMin:
                    ExecuteRUN(command, argument, actionContext);
                    break;

                case ScriptCmdWait:
                    ExecuteWAIT(argument, actionContext);
                    break;

                case ScriptCmdEnd:
                    return false;

                default:
                    throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_UnsupportedScriptCommand, line);
            }

            return true;
        }

        /// <summary>
        /// Example: "  %set% Name = Bob" trims to "%set% Name = Bob", and the next '%' after index
        /// 0 is at index 4, so the command is "%SET%" and the argument is "Name = Bob". When there
        /// is no second '%', IndexOf returns -1, the command is empty and the whole line becomes
        /// the argument. With a null actionContext (design time), lines that don't start with '%'
        /// and index errors are tolerated; at run time both throw.
        /// </summary>
        private KeyValuePair<string, string>? ParseCommandAndArgument(string line, ActionContext actionContext)
        {
            line = line.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            if (line[0] != EscTag)
            {
                if (actionContext != null)
                {
                    throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_UnsupportedScriptCommand, line);
                }
            }

            string command = string.Empty;
            string argument = string.Empty;

            try
            {
                int nextEscTagIndex = line.IndexOf(EscTag, 1);
                command = line.Substring(0, nextEscTagIndex + 1).ToUpper(); // Convert the command to uppercase if the user use lower case
                argument = line.Substring(command.Length, line.Length - command.Length).Trim();
            }
            catch (ArgumentOutOfRangeException)
            {
                if (actionContext != null)
                {
                    throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_UnsupportedScriptCommand, line);
                }
            }

            return new KeyValuePair<string, string>(command, argument);
        }

        /// <summary>
        /// A missing '=' is an error at run time, while the same line is skipped at design time. A
        /// predefined variable name is not assigned; only an Info message is written. Otherwise the
        /// value goes both into the context variables, for later lines, and into the response
        /// result properties.
        /// </summary>
        private void ExecuteSET(string cmdLine, ActionContext actionContext)
        {
            KeyValuePair<string, string>? nameValuePair = ParseSetCmdLineArgument(cmdLine);

            if (nameValuePair == null) // No equal sign found in %SET% argument string
            {
                throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_SetVariable_MissingEqualSign, cmdLine);
            }

            string variableName = nameValuePair.Value.Key;
            string variableValue = nameValuePair.Value.Value;

            if (VariableNames.IsPredefinedVariableName(variableName))
            {
                WriteMessage(
                    actionContext,
                    ActionMessageLevel.Info,
                    Resources.Msg_IntegrationCommandScriptAction_SetReservedVaraiables,
                    cmdLine,
                    variableName);
            }
            else
            {
                actionContext.Variables[variableName] = variableValue;
                actionContext.Response.Result.Properties[variableName] = variableValue;
            }
        }

        /// <summary>
        /// Splits at the first '=' only and trims both sides, so "A = b=c" gives the name "A" and
        /// the value "b=c". Returns null when there is no '='.
        /// </summary>
        private static KeyValuePair<string, string>? ParseSetCmdLineArgument(string cmdLineArgument)
        {
            int firstEqualSign = cmdLineArgument.IndexOf('=');
            if (firstEqualSign < 0)
            {
                return null;
            }

            string variableName = cmdLineArgument.Substring(0, firstEqualSign).Trim();
            string variableValue = cmdLineArgument.Substring(firstEqualSign + 1).Trim();

            return new KeyValuePair<string, string>(variableName, variableValue);
        }

        /// <summary>
        /// Hands the argument to a nested BarTenderCommandLineAction built from the _actionCopy
        /// settings and runs it synchronously from this action; the whole rendered script is passed
        /// along as data file content.
        /// </summary>
        private void ExecuteBTW(string argument, ActionContext actionContext, string inputScript)
        {
            BarTenderCommandLineAction bTCommandLineAction = new BarTenderCommandLineAction();
            bTCommandLineAction.CommandLine.Value = argument;
            bTCommandLineAction.Description = "Called by IntegrationCommandScriptAction to execute %BTW% command";
            bTCommandLineAction.Credentials = _actionCopy.BTCommandLineCredentials;
            bTCommandLineAction.CommandLineIsFromIntegrationScript = true;
            bTCommandLineAction.IntegrationScriptDataFileContent = inputScript;
            bTCommandLineAction.IsInteractive = _actionCopy.IsInteractive;
            // With ResendFailedJobs false the nested action gets 0 retries; with the defaults
            // (true and 1) it gets one retry.
            bTCommandLineAction.MaximumRetriesOnEngineFailure = _actionCopy.ResendFailedJobs ? _actionCopy.MaximumRetriesOnEngineFailure : 0;

            bTCommandLineAction.WaitForCompletion = _actionCopy.WaitForCompletion;

            // When the script is read from a file, the data file name is its resolved path. For
            // inline script text, the name comes from the EventData FilePath member only when the
            // text references EventData; otherwise it is left unset.
            if (_actionCopy.Script != null)
            {
                FileDataSystem fileDataSystem = _actionCopy.Script.DataSystem as FileDataSystem;
                bTCommandLineAction.IntegrationScriptFileDataSystem = fileDataSystem;
                if (fileDataSystem != null)
                {
                    bTCommandLineAction.IntegrationScriptDataFileName = fileDataSystem.ResolveFilePath(actionContext.Variables);
                }
                else
                {
                    // Check if the script references the event data variable
                    string script = (string)_actionCopy.Script.Value;
                    if (DynamicConcurrentDictionary.IsReferencingVariable(script, "EventData"))
                    {
                        // If so, pass the value to IntegrationScriptDataFileName
                        bTCommandLineAction.IntegrationScriptDataFileName = actionContext.Variables["EventData", "FilePath"];
                    }
                }
            }

            bTCommandLineAction.InvokeRunSynchronouslyFrom(this, actionContext);
        }

        /// <summary>
        /// %RUN% and %MIN% differ only in the last flag passed to Launch. The action's credentials
        /// are detached before the launch and reattached in finally, so they are restored even when
        /// the launch fails or the wait throws. Errors from the wait become ActionException, with
        /// line breaks removed from the message.
        /// </summary>
        private void ExecuteRUN(string scriptCommand, string commandLine, ActionContext actionContext)
        {
            ActionCredentials credentials = GetActionCredentials();
            try
            {
                if (credentials != null)
                {
                    DetachCredentials(true);
                }

                CommandLineProcess command = new CommandLineProcess(commandLine, (msgLevel, msg) => WriteMessage(actionContext, msgLevel, msg));

                // A false return means no process started and is reported as a failure; the
                // message naming the command is written only after a successful start.
                bool processStarted = command.Launch(false, credentials, scriptCommand == ScriptCmdMin);

                if (processStarted)
                {
                    WriteMessage(actionContext, ActionMessageLevel.Info, "{0} {1}", scriptCommand, commandLine);
                    try
                    {
                        command.WaitProcess(false, -1, CancelToken);
                    }
                    catch (Exception ex)
                    {
                        throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_RunCommandFailedWithDetails, commandLine, ex.Message.Replace("\n", ""));
                    }
                }
                else
                {
                    throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_RunCommandFailed, commandLine);
                }
            }
            finally
            {
                if (credentials != null)
                {
                    AttachCredentials(true);
                }
            }
        }

        /// <summary>
        /// The argument is a time in milliseconds, so "%WAIT% 500" waits 500 ms, and non-numeric
        /// text is rethrown as ActionException. The wait is on the cancel token's handle, so a
        /// cancel ends it early and ThrowIfCanceled then aborts the script. Zero or a negative
        /// value only writes an Info message.
        /// </summary>
        private void ExecuteWAIT(string argument, ActionContext actionContext)
        {
            int waitTimeInterval = 0;
            try
            {
                waitTimeInterval = Convert.ToInt32(argument);
            }
            catch (Exception ex)
            {
                throw new ActionException(Resources.Msg_IntegrationCommandScriptAction_WaitConvertFailed, ex.Message);
            }

            if (waitTimeInterval > 0)
            {
                CancelToken.WaitHandle.WaitOne(waitTimeInterval);
                ThrowIfCanceled();
            }
            else
            {
                WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_IntegrationCommandScriptAction_WaitNegativeTimeInterval, argument);
            }
        }

        /// <summary>
        /// Polls every 10 ms, checking for cancellation, until the process has a main window, then
        /// calls ShowWindow with nCmdShow. It returns without acting for a null process, a process
        /// started with CreateNoWindow, or when Refresh throws.
        /// </summary>
        private void ShowProcessWindow(Process process, int nCmdShow)
        {
            if (process == null || process.StartInfo.CreateNoWindow)
            {
                return;
            }

            while (process.MainWindowHandle == IntPtr.Zero)
            {
                CancelToken.WaitHandle.WaitOne(10);
                ThrowIfCanceled();
                try
                {
                    process.Refresh();
                }
                catch
                {
                    return;
                }
            }
            User32.ShowWindow(process.MainWindowHandle, nCmdShow);
        }

        /// <summary>
        /// Sets the same defaults named in the DefaultValue attributes, so XML that omits them
        /// deserializes to matching values; TypeName is derived from the localized default Name.
        /// </summary>
        public void InitializeProperties_IntegrationCommandScriptAction()
        {
            Script = new DataTarget();
            Name = Resources.DefaultValue_IntegrationScriptAction_Name;
            TypeName = MakeActionTypeName(Name);

            IsInteractive = false;
            MaximumRetriesOnEngineFailure = 1;
            ResendFailedJobs = true;
        }
        #endregion

        #region Supporting Method
        /// <summary>
        /// Follows the XmlSerializer ShouldSerialize pattern, so the Script element is written only
        /// when Script is non-null.
        /// </summary>
        public bool ShouldSerializeScript()
        {
            return (Script != null);
        }
        #endregion
    }
}
