using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Librarian.Core;
using Seagull.Repository;
using Seagull.Repository.Exceptions;
using Seagull.Repository.FileTargets;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Properties;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// A LoadFileAction is used to load the content of file into the current
    /// integration context variables for a later action to consume (e.g.
    /// RunScriptAction).
    /// </summary>
    [Serializable]
    [XmlRoot(nameof(LoadFileAction))]
    public class LoadFileAction : IntegrationAction
    {
        /// <summary>
        /// Each default here must equal its [DefaultValue] attribute. XmlSerializer omits members
        /// that equal that attribute, so the value after loading comes from this method, not from
        /// the XML.
        /// </summary>
        public void InitializeProperties_LoadFileAction()
        {
            File = new FileTarget();
            LockedFileTimeout = 3000;
            Encoding = ActionTextEncoding.WindowsDefault;
            WaitForFileAction = null;
            ContentData = new ContentData();
            FileContentsVariableName = "EventData";
            FileContentsBytesVariableName = "FileContentsBytes";
            Name = Resources.DefaultValue_LoadFileToVariablesAction_Name;
            // Must follow the Name assignment, because the type name is built from it.
            TypeName = MakeActionTypeName(Name);
        }

        #region properties

        /// <summary>
        /// File (mixed or absolute) to LoadFileAction
        /// </summary>
        /// <remarks>
        /// For example, the content of file can save to a configuration variable
        /// and the RunScript task uses the variable's value to execute.
        /// </remarks>
        [XmlElement(nameof(File))]
        public FileTarget File { get; set; }

        /// <summary>
        /// If the file is locked (in use by another application), the amount of
        /// time (in milliseconds) to wait before retrying the file reading.
        /// Default 3000 milliseconds.
        /// </summary>
        [DefaultValue(3000)]
        [XmlAttribute(nameof(LockedFileTimeout))]
        public int LockedFileTimeout { get; set; }

        /// <summary>
        /// The content encoding of the file.
        /// Default ActionTextEncoding.WindowsDefault.
        /// </summary>
        /// <remarks>
        /// With ActionTextEncoding.Binary the file is read as a sequence of bytes.
        /// </remarks>
        [XmlAttribute(nameof(Encoding))]
        [DefaultValue(ActionTextEncoding.WindowsDefault)]
        public ActionTextEncoding Encoding { get; set; }

        /// <summary>
        /// WaitForFileAction waits for the first arrive file and returns its output,
        /// which contains the file's name like "FileName" in the output.
        /// </summary>
        /// <remarks>
        /// Takes priority over any specified FilePath (i.e. if both are used,
        /// then the FilePath in WaitForFileAction is watched, not the one
        /// alone).
        /// </remarks>
        [XmlElement(nameof(WaitForFileAction))]
        [DefaultValue(null)]
        public WaitForFileAction WaitForFileAction { get; set; }

        /// <summary>
        /// ContentData contains the specification about the translation of the
        /// data (and if it performs the translation at all). Such as load the
        /// queried data into a certain format,
        /// FileType: fixed-length, separator-value, etc.
        /// </summary>
        [XmlElement(nameof(ContentData))]
        public ContentData ContentData { get; set; }

        /// <summary>
        /// The context variable name to be assigned the read in file content
        /// (i.e. what is the governed output variable).
        /// The default variable name is "EventData". The loadFileAction's value
        /// can be passed into other action or used in other location or expression.
        /// </summary>
        [DefaultValue("EventData"), XmlElement(nameof(FileContentsVariableName))]
        public SerializableString FileContentsVariableName { get; set; }

        /// <summary>
        /// The context variable name to be assigned the read in file content
        /// as a byte array.
        /// The default variable name is "FileContentsBytes".
        /// </summary>
        [DefaultValue("FileContentsBytes"), XmlElement(nameof(FileContentsBytesVariableName))]
        public SerializableString FileContentsBytesVariableName { get; set; }

        #endregion

        /// <summary>
        /// Holds the path shown in messages. It is set in ValidateFile and again in OnRun, because
        /// the WaitForFileAction path never calls ValidateFile.
        /// </summary>
        private string _path;

        /// <summary>
        /// Initializes a new action of type LoadFileAction
        /// </summary>
        public LoadFileAction()
        {
            // XmlSerializer calls this parameterless constructor, so any member missing from the
            // XML keeps these defaults.
            InitializeProperties_LoadFileAction();
        }

        /// <summary>
        /// Loads a file from disk, and appends its contents to the result object, so that it
        /// can be consumed later via variables. 
        /// </summary>
        /// <param name="actionContext">
        /// The current ActionContext object.
        /// </param>
        /// <param name="actionProperties">
        /// The IntegrationAction managed by this controller.
        /// </param>
        /// <returns>
        /// The resulting ActionContext.
        /// </returns>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Get the LoadFileAction parameters
            LoadFileAction currentLoadFileAction = actionProperties as LoadFileAction;

            // Checked before the wait for a file, which can block for a long time.
            ThrowIfCanceled();

            // Get the file target for this action (possibly blocking, via WaitForFileAction)
            FileTarget fileTarget = currentLoadFileAction.WaitForFileAction == null
                ? GetAndValidateSourceFileName(currentLoadFileAction, actionContext)
                : GetFileFromWaitForFileAction(currentLoadFileAction, actionContext);
            fileTarget.CancelToken = CancelToken;
            // Messages show the file's TargetName when the path has no directory part, and the
            // full path otherwise.
            _path = string.IsNullOrWhiteSpace(global::Seagull.Repository.Path.GetDirectory(fileTarget.Path))
                ? fileTarget.File.TargetName
                : fileTarget.Path;

            // Read file contents
            object content = ReadFileContents(
                fileTarget,
                currentLoadFileAction.Encoding,
                currentLoadFileAction.LockedFileTimeout,
                actionContext);

            // Set variable to file contents
            SetContextVariable(currentLoadFileAction, actionContext, content);

            // The base run is reached only after the variables are set. Any exception above skips
            // it.
            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Validate process hook.
        /// </summary>
        protected override void OnValidate()
        {
            // Continue base validation
            base.OnValidate();

            // Validate locked file timeout
            if (LockedFileTimeout <= 0)
            {
                // The value is passed to WaitOne. Zero would retry with no pause, -1 would wait
                // with no limit, and other negative values make WaitOne throw.
                throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_InvalidLockedFileTimeout, DisplayName);
            }

            // Validate file contents
            if (WaitForFileAction == null)
            {
                // An empty path is accepted when WaitForFileAction is set, because that action
                // supplies the path at run time.
                if (FileTarget.IsPathNullOrWhiteSpace(File))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_EmptyFile, DisplayName);
                }
                // A file name can only be judged once variables and the file system are resolved.
                // Otherwise the run-time check in GetAndValidateSourceFileName covers it.
                if (!File.Path.HasUnresolvedVariables() && !File.FileSystem.IsUnresolvedFileSystem && string.IsNullOrWhiteSpace(global::Seagull.Repository.Path.GetFileName(File.Path)))
                {
                    // Validate the file name only when the path and the file system are resolved
                    throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_EmptyFile, DisplayName);
                }
            }
            else
            {
                // The nested action is validated under this action's name.
                WaitForFileAction.Name = Name;
                WaitForFileAction.Validate();
            }

            // Validate encoding
            try
            {
                // Binary has no text encoding, so there is nothing to build. For any other value,
                // failure to build one is reported as an invalid code page.
                if (Encoding != ActionTextEncoding.Binary)
                {
                    // Attempt to create corresponding text encoding
                    Encoding.ToSystemTextEncoding();
                }
            }
            catch (Exception exception)
            {
                throw new InvalidIntegrationActionException(
                    Resources.Msg_LoadFileAction_InvalidCodePage,
                    DisplayName, Encoding, exception.Message);
            }
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> result = base.GetOutputVariableInfoList(false);
            result.Add(new VariableInfo(this.FileContentsVariableName, Encoding == ActionTextEncoding.Binary ? typeof(byte[]) : typeof(string)));
            // The bytes variable is declared as byte[] for every encoding.
            result.Add(new VariableInfo(this.FileContentsBytesVariableName, typeof(byte[])));
            return result;
        }

        /// <summary>
        /// Reads the (text or binary) contents of a file on disk.
        /// </summary>
        /// <param name="fileTarget">
        /// The metainfo of the file to read.
        /// </param>
        /// <param name="encoding">
        /// The text encoding to use when reading the contents.
        /// </param>
        /// <param name="lockedFileTimeout">
        /// The amount of  time (in milliseconds) to wait if the file is locked 
        /// (has another process open with write permissions) before retrying to
        /// open the file.
        /// </param>
        /// <param name="actionContext">
        /// The LoadFileAction ActionContext
        /// </param>
        /// <returns>
        /// The contents, as a string or as bytes, if the file could be correctly read.
        /// </returns>
        private object ReadFileContents(
            FileTarget fileTarget,
            ActionTextEncoding encoding,
            int lockedFileTimeout,
            ActionContext actionContext)
        {
            // IO.File cannot check existence in harddisk root path such as: "C:"
            if (!fileTarget.File.Exists(CancelToken))
            {
                // This check runs once, before the retry loop. If the file vanishes later, that
                // surfaces as one of the non-retryable exceptions below.
                throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_FileCannotAccess, _path);
            }

            // The loop ends only by returning content, by throwing a non-retryable or
            // out-of-memory error, or by cancellation.
            while (true)
            {
                // Check for cancel
                ThrowIfCanceled();

                // Read the file contents
                try
                {
                    // Text encoding depends on Binary or not
                    if (encoding != ActionTextEncoding.Binary)
                    {
                        // Read text with given encoding and automatically strip BOM if indicated
                        return fileTarget.ReadString(encoding.ToSystemTextEncoding(), true);
                    }

                    // Read the file as a sequence of bytes
                    return fileTarget.ReadBytes();
                }
                catch (OutOfMemoryException)
                {
                    // Bail if caught out of memory exception
                    throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_FileTooBig, _path);
                }
                catch (Exception exception)
                {
                    // Check for pertinent I/O implicated exceptions (exceptions we can't remedy)
                    if (exception is ArgumentException ||
                        exception is NotSupportedException ||
                        exception is UnauthorizedAccessException ||
                        exception is SecurityException ||
                        exception is InvalidOperationException ||
                        exception is ArgumentOutOfRangeException ||
                        exception is AbandonedMutexException ||
                        exception is RepositoryFileNotFoundException ||
                        exception is RepositoryException ||
                        exception is VaultException)
                    {
                        // Abort this action (likely file has been moved/removed)
                        throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_FileFailToRead, _path, exception.Message);
                    }

                    // Otherwise file is likely still locked open by other process
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_LoadFileAction_FileFailToRead, _path, exception.Message);
                    // WaitOne returns early when the token is signaled. The ThrowIfCanceled at the
                    // top of the next pass then stops the retries.
                    CancelToken.WaitHandle.WaitOne(lockedFileTimeout);// Retry
                }
            }
        }

        private FileTarget GetFileFromWaitForFileAction(LoadFileAction action, ActionContext actionContext)
        {
            // The wait runs on its own context, filled from the current variables.
            ActionContext context = new ActionContext();
            context.MergeFrom(actionContext);

            // AttachedToParent ties the wait task to the current parent task. The Wait call then
            // blocks until it finishes.
            action.WaitForFileAction.Run(CancelToken, context, true, TaskCreationOptions.AttachedToParent);
            action.WaitForFileAction.Wait();

            // Cancellation during the wait is raised here, before the status check, so it is not
            // reported as a faulted wait.
            ThrowIfCanceled();

            if (action.WaitForFileAction.Status == IntegrationActionStatus.RanToCompletion)
            {
                // Overwrite file path by path from wait for file action
                action.File.Path = action.WaitForFileAction.Result.Variables[action.WaitForFileAction.OutputVariableName];
                // This target takes its path from the wait's "FileName" variable and its file
                // system from File. The unresolved-variable and file-name checks in
                // GetAndValidateSourceFileName are not applied to it.
                return new FileTarget
                {
                    Path = action.File.Path,
                    CancelToken = CancelToken,
                    FileSystem = action.File.FileSystem,
                };
            }

            // Any outcome other than RanToCompletion lands here, whether faulted or canceled.
            throw new InvalidIntegrationActionException(
                Resources.Msg_LoadFileAction_FaultedWaitForFileAction,
                DisplayName
            );
        }

        private FileTarget GetAndValidateSourceFileName(LoadFileAction action, ActionContext actionContext)
        {
            FileTarget fileTarget = action.File;

            // Get the file name from specified path
            fileTarget.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(action.File.Path);

            // ConversionLogic of knowing the FileSystem type
            action.File = fileTarget.ResolveFileSystem(action.Variables);

            // File must have specified name checks.
            if (global::Seagull.Repository.Path.GetFileName(action.File.Path) == string.Empty)
            {
                // This is the run-time form of the validation check that is skipped while the path
                // still has unresolved variables.
                throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_EmptyFile, DisplayName);
            }

            ValidateFile(action.File);
            return action.File;
        }

        private void ValidateFile(FileTarget fileTarget)
        {
            _path = string.IsNullOrWhiteSpace(global::Seagull.Repository.Path.GetDirectory(fileTarget.Path))
                ? fileTarget.File.TargetName
                : fileTarget.Path;

            // Check for unresolved variables - can't use a file path containing those
            if (fileTarget.Path.HasUnresolvedVariables())
            {
                // Placeholders left after substitution mean a variable had no value, so the path
                // cannot be opened.
                throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_FileHasUnresolvedVariables, DisplayName, fileTarget.Path);
            }

            // Check for explicit file existence
            try
            {
                // IO.File cannot check existence in harddisk root path such as: "C:"
                if (!fileTarget.File.Exists(CancelToken))
                {
                    // This is repeated in ReadFileContents, which also catches a file removed
                    // between the two checks.
                    throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_FileCannotAccess, _path);
                }
            }
            catch (System.IO.PathTooLongException)
            {
                // Exists can throw PathTooLongException. The message reports the configured
                // maximum path and directory lengths.
                throw new InvalidIntegrationActionException(Resources.Msg_LoadFileAction_PathTooLong, DisplayName, _path, FileDetectionUtility.MaxPathLength, FileDetectionUtility.MaxDirectoryLength);
            }
        }

        private void SetContextVariable(LoadFileAction action, ActionContext actionContext, object fileContent)
        {
            // Nothing to store if no content was read.
            if (fileContent == null)
                return;
            // Holds the name of the variable reported as loaded. It stays empty when the matching
            // variable name is blank, and that produces the warning below.
            string loadedVariableName = string.Empty;
            if (fileContent is string)
            {
                // ContentData decides how the text is stored under FileContentsVariableName.
                action.ContentData.SaveToVariables((string)fileContent, actionContext.Variables, action.FileContentsVariableName);
                if (!string.IsNullOrWhiteSpace(action.FileContentsVariableName))
                {
                    // The bytes are derived from the stored variable, not from fileContent, so
                    // they match what SaveToVariables wrote.
                    if (!string.IsNullOrEmpty(actionContext.Variables[action.FileContentsVariableName]))
                    {
                        // GetBytes writes no preamble, so these bytes never include a byte order
                        // mark, even when the file had one.
                        actionContext.Variables[action.FileContentsBytesVariableName] = action.Encoding.ToSystemTextEncoding().GetBytes(actionContext.Variables[action.FileContentsVariableName]);
                    }
                    else
                    {
                        // The fileContent is null string. Such as the fileContent contains encoding information and only contains encoding information.
                        actionContext.Variables[action.FileContentsBytesVariableName] = null;
                    }
                    // This is set even when the text was empty and the bytes variable was set to
                    // null.
                    loadedVariableName = action.FileContentsVariableName;
                }
            }
            else if (!string.IsNullOrWhiteSpace(action.FileContentsBytesVariableName))
            {
                // Binary content is stored only under the bytes variable. FileContentsVariableName
                // is left unchanged.
                loadedVariableName = action.FileContentsBytesVariableName;
                actionContext.Variables[action.FileContentsBytesVariableName] = fileContent;
            }

            if (!string.IsNullOrEmpty(loadedVariableName))
            {
                // Success is reported only when a named variable received the content.
                WriteMessage(actionContext, ActionMessageLevel.Info,
                    Resources.Msg_LoadFileAction_LoadSucceeded,
                    DisplayName, _path, loadedVariableName);
            }
            else
            {
                WriteMessage(actionContext, ActionMessageLevel.Warning,
                    Resources.Msg_LoadFileAction_LoadNothing,
                    DisplayName);
            }

            // Sync variable to response properties
            if (!string.IsNullOrWhiteSpace(action.FileContentsVariableName))
            {
                // Copies the variable's current value, whichever branch above set it.
                actionContext.Response.Result.Properties[action.FileContentsVariableName] = actionContext.Variables[action.FileContentsVariableName];
            }
            if (!string.IsNullOrWhiteSpace(action.FileContentsBytesVariableName))
            {
                // Copies the bytes variable, which may be null when the text came out empty.
                actionContext.Response.Result.Properties[action.FileContentsBytesVariableName] = actionContext.Variables[action.FileContentsBytesVariableName];
            }
        }
    }
}
