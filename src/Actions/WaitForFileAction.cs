/*
 * Waits until a file matching a filter shows up in a scan folder and passes size and age checks,
 * then publishes that file's name as an output variable. OnRun first resolves variables in the
 * folder and filter into a WaitForFileActionState. It then builds a regex and subscribes to a
 * ScanFolderEventSource that signals an AutoResetEvent. The loop scans for a sorted file list,
 * tests candidates one at a time, and blocks on that event or the cancel token between scans.
 * OnValidate checks settings at design time, deferring any check that depends on unresolved
 * variables until run time.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Seagull.Integrations;
using Seagull.Integrations.Integrations;
using Seagull.Framework.Serialization;
using Seagull.Framework.Logging;
using Seagull.Framework.Collections;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Integrations.Properties;
using System.Threading;
using System.Text.RegularExpressions;


namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("WaitForFileAction")]
    public class WaitForFileAction : IntegrationAction, IFileFolderOptions
    {
        public WaitForFileAction()
        {
            // Sets every property to the same value named in its DefaultValue attribute.
            // XmlSerializer leaves out values equal to those defaults, so they must stay in step
            // for a round trip to give the same settings.
            this.InitializeProperties_WaitForFileAction();
        }

        /// <summary>
        /// Blocks until a file qualifies or cancellation is requested; on cancellation
        /// ThrowIfCanceled throws from inside the loop, so no success message or output variable is
        /// written.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var waitForFileAction = actionProperties as WaitForFileAction;
            ThrowIfCanceled();

            // Created signaled so the first wait after an empty scan returns at once and the
            // folder is rescanned one more time before the loop really blocks.
            AutoResetEvent scanEvent = new AutoResetEvent(true);
            WaitForFileActionState state = new WaitForFileActionState(waitForFileAction);
            ScanFolderEventSource source = null;
            var foundFileName = string.Empty;

            // Must run before the regex is built, because GetFilterRegex reads the substituted
            // filter from state rather than the raw Filter property.
            OnRunVariableSubstituteAndValidate(state, waitForFileAction, actionContext);

            try
            {
                Regex regex = FileDetectionUtility.GetFilterRegex(state.Filter, waitForFileAction.FilterType);
                RepositoryFolder folder = state.ScanFolder.Folder;

                // create scan folder event source
                source = new ScanFolderEventSource(
                    state.ScanFolder,
                    waitForFileAction.DetectionMethod,
                    regex,
                    waitForFileAction.IncludeSubFolders,
                    waitForFileAction.PollingInterval);
                // The handler only sets the event; all scanning happens on this thread when the
                // loop wakes.
                source.ScanFolderEventHandler += (sender, eventargs) => { scanEvent.Set(); };
                WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_WaitForFileAction_Waiting, state.Filter, state.ScanFolder.Folder.FullName);

                // scan folder
                List<string> foundFileList = null;
                do
                {
                    ThrowIfCanceled();

                    // A fresh scan happens only when the previous list is used up, so with a list
                    // [a, b] where a fails its checks, b is tested on the next pass without
                    // rescanning.
                    if (foundFileList == null || foundFileList.Count == 0)
                    {
                        foundFileList = FileDetectionUtility.GetSortedFileList(
                            actionContext,
                            folder, regex,
                            waitForFileAction.IncludeSubFolders,
                            waitForFileAction.DetectedFileSortOrderList,
                            waitForFileAction,
                            this.CancelToken);

                        if (foundFileList == null || foundFileList.Count == 0)
                        {
                            // Wakes on either a folder event or cancellation; continue in a
                            // do-while jumps to the while condition, which is still true, so the
                            // next pass calls ThrowIfCanceled or rescans.
                            WaitHandle.WaitAny(new WaitHandle[] { CancelToken.WaitHandle, scanEvent });
                            continue;
                        }
                    }

                    // Validate file
                    var fileTarget = new FileTarget()
                    {
                        Path = foundFileList[0],
                        FileSystem = state.ScanFolder.FileSystem,
                        CancelToken = CancelToken
                    };

                    // Stays NaN unless CheckFileCondition reports how many seconds remain before
                    // the file could qualify.
                    double pendingEventSeconds = double.NaN;
                    if (FileDetectionUtility.CheckFileCondition(
                        waitForFileAction.DetectedFileMinimumSize,
                        waitForFileAction.DetectedFileMaximumSize,
                        waitForFileAction.DetectedFileAge,
                        fileTarget,
                        CancelToken,
                        out pendingEventSeconds))
                    {
                        foundFileName = foundFileList[0];
                    }
                    else if (!double.IsNaN(pendingEventSeconds) && pendingEventSeconds > 0)
                    {
                        // Asks the event source to signal again after the reported delay, so a
                        // file that only failed because of its age is rechecked without waiting
                        // for another folder change.
                        source.FireScanEventAfter(pendingEventSeconds);
                    }

                    // The head candidate is dropped whether it passed or failed; on success
                    // foundFileName is already set and ends the loop.
                    foundFileList.RemoveAt(0);
                    // Waits only when no candidates remain and nothing was found; if cancellation
                    // was requested, the loop skips the wait and throws on its next pass.
                    if (foundFileList.Count == 0 && !CancelToken.IsCancellationRequested && string.IsNullOrEmpty(foundFileName))
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { CancelToken.WaitHandle, scanEvent });
                    }
                } while (string.IsNullOrEmpty(foundFileName));
            }
            finally
            {
                // Runs on success and also when cancellation or a scan error throws, so the event
                // source is disposed on every exit path.
                if (source != null) source.Dispose();
            }

            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_WaitForFileAction_Succeeded, foundFileName, state.ScanFolder.Folder.FullName);

            // Set context variables
            SetContextVariables(actionContext, waitForFileAction.OutputVariableName, foundFileName);

            // The output variable is set before the base run, so anything the base does with the
            // context can already see the found file name.
            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Design-time checks; folder and filter values that still hold variables can only be
        /// checked at run time, in OnRunVariableSubstituteAndValidate.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Applies only to pure Polling; the NotificationPolling default is not checked here.
            if (DetectionMethod == DetectionMethod.Polling && PollingInterval <= 0)
                throw new InvalidIntegrationActionException(Resources.Msg_WaitForFileAction_InvalidPollingInterval, this.DisplayName, PollingInterval);

            if (FolderTarget.IsPathNullOrWhiteSpace(ScanFolder))
                throw new InvalidIntegrationActionException(Resources.Msg_WaitForFileAction_ScanFolderIsEmpty, this.DisplayName);

            // The folder is checked only when both its path and its file system are fully
            // resolved.
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(ScanFolder.Path) &&
                 !ScanFolder.FileSystem.IsUnresolvedFileSystem)
            {
                ScanFolder.CancelToken = this.CancelToken;
                FileDetectionUtility.ValidateScanFolder(null, ScanFolder, this);
            }

            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(Filter))
                FileDetectionUtility.ValidateFilter(Filter, this);

            // A value of -1 on either side skips the comparison; for example min 100 and max 50
            // throws, while min 100 and max -1 passes.
            if (DetectedFileMaximumSize > -1 && DetectedFileMinimumSize > -1 && DetectedFileMaximumSize < DetectedFileMinimumSize)
                throw new InvalidIntegrationActionException(Resources.Msg_WaitForFileAction_InvalidDetectedFileMaxMinSize, this.DisplayName);
        }

        /// <summary>
        /// Write integration action messages
        /// </summary>
        /// <param name="actionContext">Integration action context</param>
        /// <param name="messageLevel">Message level to write</param>
        /// <param name="message">message string to write</param>
        /// <param name="args">arguments for the message if it has format string</param>
        internal void WriteMessage(ActionContext actionContext, ActionMessageLevel messageLevel, string message, params object[] args)
        {
            base.WriteMessage(actionContext, messageLevel, message, args);
        }

        /// <summary>
        /// Get collection of output variable information from the action
        /// </summary>
        /// <returns>collection of output variable information</returns>
        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            // Set output variables
            List<VariableInfo> variableInfoList = base.GetOutputVariableInfoList(false);
            // A blank name adds no output variable, and SetContextVariables then writes nothing
            // either.
            if (!string.IsNullOrWhiteSpace(this.OutputVariableName))
                variableInfoList.Add(new VariableInfo(OutputVariableName, typeof(string)));

            return variableInfoList;
        }

        /// <summary>
        /// Set output variables
        /// </summary>
        /// <param name="actionContext"></param>
        /// <param name="variableName"></param>
        /// <param name="waitForFileName"></param>
        private void SetContextVariables(ActionContext actionContext, string variableName, string waitForFileName)
        {
            // With a blank name the found file name is not published at all; otherwise it goes
            // both to the context variables and to the response result properties.
            if (!string.IsNullOrWhiteSpace(variableName))
            {
                actionContext.Variables[variableName] = waitForFileName;
                actionContext.Response.Result.Properties[variableName] = waitForFileName;
            }
        }

        /// <summary>
        /// Builds the resolved copy of folder and filter in state and leaves the configured
        /// properties untouched, so the action's stored settings still hold their variable
        /// references after a run.
        /// </summary>
        private void OnRunVariableSubstituteAndValidate(WaitForFileActionState state, WaitForFileAction action, ActionContext actionContext)
        {
            // Variable Substitute
            state.ScanFolder = action.ScanFolder.ResolveFileSystem(actionContext.Variables);
            // The file system is resolved first and the path is replaced afterwards, because the
            // path is substituted separately from action.ScanFolder.Path by SubstituteTwice.
            state.ScanFolder.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(action.ScanFolder.Path);
            if (FolderTarget.IsPathNullOrWhiteSpace(state.ScanFolder))
                throw new InvalidIntegrationActionException(Resources.Msg_WaitForFileAction_ScanFolderIsEmpty, DisplayName);

            // Unlike in OnValidate, this check runs unconditionally, with the action context,
            // after substitution.
            FileDetectionUtility.ValidateScanFolder(actionContext, state.ScanFolder, action);

            state.Filter = ((VariableDictionary)actionContext.Variables).SubstituteTwice(action.Filter);
            FileDetectionUtility.ValidateFilter(state.Filter, action);
        }

        /// <summary>
        /// Initialize WaitForFileAction properties
        /// </summary>
        public void InitializeProperties_WaitForFileAction()
        {
            // NotificationPolling is the default even though CanUseNotificationDetectionMethod is
            // true only for a local file system.
            DetectionMethod = Integrations.DetectionMethod.NotificationPolling;
            PollingInterval = 1000;
            ScanFolder = new FolderTarget();
            Filter = string.Empty;
            FilterType = Integrations.FilterType.Wildcard;
            IncludeSubFolders = false;
            DetectedFileSortOrderList = new List<SortOrderItem>();
            DetectedFileMinimumSize = 0;
            DetectedFileMaximumSize = -1;
            DetectedFileAge = 0;
            OutputVariableName = "FileName";

            this.Name = Properties.Resources.DefaultValue_WaitForFileAction_Name;
            this.TypeName = MakeActionTypeName(Name);
        }

        /// <summary>
        /// Gets/Sets File Detection Method
        /// </summary>
        [XmlAttribute]
        [DefaultValue(Integrations.DetectionMethod.NotificationPolling)]
        public DetectionMethod DetectionMethod { get; set; }

        /// <summary>
        /// Gets if notification detection method can be used, for local file system only
        /// </summary>
        [XmlIgnore]
        public bool CanUseNotificationDetectionMethod
        {
            get
            {
                // False when ScanFolder is null or its file system is anything other than
                // LocalFileSystem.
                return (this.ScanFolder != null &&
                    this.ScanFolder.FileSystem is LocalFileSystem);
            }
        }

        /// <summary>
        /// Polling interval for file detection (in millisecond)
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1000)]
        public int PollingInterval { get; set; }

        /// <summary>
        /// The folder file is to be detected in
        /// </summary>
        [XmlElement]
        public FolderTarget ScanFolder { get; set; }

        /// <summary>
        /// file name filter for scanning. 
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string Filter { get; set; }

        /// <summary>
        /// Gets/Sets filter type
        /// </summary>
        [XmlAttribute]
        [DefaultValue(FilterType.Wildcard)]
        public FilterType FilterType { get; set; }

        /// <summary>
        /// Gets/Sets if subfolders should be included in the search or not for file detection
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IncludeSubFolders { get; set; }

        /// <summary>
        /// The DetectedFile sort orders by which to sort detected file list
        /// </summary>
        [XmlArray("DetectedFileSortOrderItems")]
        [XmlArrayItem("SortOrderItem")]
        public List<SortOrderItem> DetectedFileSortOrderList { get; set; }

        /// <summary>
        /// The minimum size of detected file
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int DetectedFileMinimumSize { get; set; }

        /// <summary>
        /// The maximum size of detected file
        /// </summary>
        [DefaultValue(-1)]
        [XmlAttribute]
        public int DetectedFileMaximumSize { get; set; }
        
        /// <summary>
        /// Gets/Sets the minimum age (last modified time) of detected file in seconds
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int DetectedFileAge { get; set; }

        /// <summary>
        /// Defaults to "FileName"; setting it blank turns off the output variable in both
        /// GetOutputVariableInfoList and SetContextVariables.
        /// </summary>
        [XmlElement]
        [DefaultValue("FileName")]
        public SerializableString OutputVariableName { get; set; }
    }
}
