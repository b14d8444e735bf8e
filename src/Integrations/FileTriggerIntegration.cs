namespace Seagull.Integrations.Integrations
{
    using Seagull.Framework.Collections;
    using Seagull.Framework.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
#if !CODE_ANALYSIS
    using Seagull.Performance;
#endif
    using Seagull.Framework.Extensions;
    using Seagull.Repository.Exceptions;
    using Seagull.Integrations.Properties;
    using System.Collections.Concurrent;
    using Seagull.Integrations.Core;
    using Seagull.Integrations.Utilities;
    using Seagull.Repository;
    using Seagull.Repository.FileTargets;
    using Path = Seagull.Repository.Path;

    /// <summary>
    /// 读触发输出: 监测指定目录下满足指定条件的文件, 针对到该文件的操作.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("FileTriggerIntegration")]
    public class FileTriggerIntegration : Integration, IFileFolderOptions, IFileSourceOptions
    {
        #region Initialization

        /// <summary>
        /// 初始化类的属性.
        /// </summary>
        public void InitializeProperties_FileTriggerIntegration()
        {
            //Configure
            DetectionMethod = DetectionMethod.NotificationPolling;
            PollingInterval = 1000;
            //IFileFolderOptions.ScanFolder
            ScanFolder = new FolderTarget();
            //IFileSourceOptions.MultipleServerScanning
            MultipleServerScanning = false;
            //IFileSourceOptions.Filter
            Filter = string.Empty;
            //IFileSourceOptions.FilterType
            FilterType = FilterType.Wildcard;

            //Detection
            DetectionAction = FileAction.Rename;
            DetectionActionFileOperation = FileOperation.Serialize;
            DetectionExtension = string.Empty;

            //Locked File
            LockedFileTimeout = 180000;

            //ActionTextEncoding
            Encoding = ActionTextEncoding.WindowsDefault;
            IncludeSubFolders = false;

            //IFileSourceOptions.MoveTo
            MoveToFolder = null;
            //IFileSourceOptions.SortFiles
            DetectedFileSortOrderList = new List<SortOrderItem>();
            //IFileSourceOptions.MinimumFileSize
            DetectedFileMinimumSize = 0; //设置为不检查
            //IFileSourceOptions.MaximumFileSize
            DetectedFileMaximumSize = -1; //设置为不检查
            //IFileSourceOptions.MinimumFileAge
            DetectedFileAge = 0; //设置为不检查

            FailureAction = FileAction.Rename;
            FailureActionFileOperation = FileOperation.Serialize;
            FailureMoveToFolder = null;
            FailureRenameExtension = "failed";

            Name = Resources.DefaultValue_FileTriggerIntegration_Name;
            TypeName = MakeIntegrationTypeName(Name);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets 扫描的方式.
        /// </summary>
        [System.ComponentModel.DefaultValue(DetectionMethod.NotificationPolling)]
        [System.Xml.Serialization.XmlAttribute]
        public DetectionMethod DetectionMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the Scan Folder supports the use of notification to receive changes.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool CanUseNotificationDetectionMethod
        {
            get
            {
                return this.ScanFolder != null && this.ScanFolder.FileSystem is LocalFileSystem;
            }
        }

        /// <summary>
        /// Gets or sets 自动扫描的频率. 单位豪秒.
        /// </summary>
        [System.ComponentModel.DefaultValue(1000)]
        [System.Xml.Serialization.XmlAttribute]
        public int PollingInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 要监测的文件夹.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public FolderTarget ScanFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the Scan Folder supports the use of multiple server scanning.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool CanUseMultipleServerScanning
        {
            get
            {
                return this.ScanFolder != null && this.ScanFolder.FileSystem is LocalFileSystem;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether 多服务器监测.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(false)]
        public bool MultipleServerScanning
        {
            get
            {
                return this.CanUseMultipleServerScanning && _multipleServerScanning;
            }
            set
            {
                _multipleServerScanning = value;
            }
        }

        /// <summary>
        /// Gets or sets 文件过滤器.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [System.Xml.Serialization.XmlAttribute()]
        public string Filter
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether 文件筛选条件的类型.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(FilterType.Wildcard)]
        public FilterType FilterType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 监测到有符合条件的文件后对文件进行的操作.
        /// </summary>
        [System.ComponentModel.DefaultValue(FileAction.Rename)]
        [System.Xml.Serialization.XmlAttribute()]
        public FileAction DetectionAction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 监测到有符合条件的文件后的操作指定的文件操作.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(FileOperation.Serialize)]
        public FileOperation DetectionActionFileOperation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 改名后扩展名.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [System.Xml.Serialization.XmlAttribute()]
        public string DetectionExtension
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 检测到有符合条件的文件后多久该文件未能成功进行命令行执行, 认定为锁定文件, MS.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(180000)]
        public int LockedFileTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets this information of the object.
        /// </summary>
        [System.ComponentModel.DefaultValue(ActionTextEncoding.WindowsDefault)]
        [System.Xml.Serialization.XmlAttribute]
        public ActionTextEncoding Encoding
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to 包含子目录中的文件.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool IncludeSubFolders
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 检测到符合条件的文件后指定的文件操作成功完成(指定的文件操作为Move时的Move到的目标文件夹, 
        /// 为Rename时这个属性无用, 为None是和Delete时无用).
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public FolderTarget MoveToFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DetectedFileSortOrderList.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("SortOrderItem")]
        [System.Xml.Serialization.XmlArray("DetectedFileSortOrderItems")]
        public List<SortOrderItem> DetectedFileSortOrderList
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 要处理的文件的最小大小. 单位KB.
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        [System.Xml.Serialization.XmlAttribute()]
        public int DetectedFileMinimumSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 要处理的文件的最大大小. 单位KB.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(-1)]
        public int DetectedFileMaximumSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 要处理的文件的最小时效. 单位S.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue(0)]
        public int DetectedFileAge
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 成功运行但状态为带有错误时事件输入文件的动作.
        /// </summary>
        [System.ComponentModel.DefaultValue(FileAction.Rename)]
        [System.Xml.Serialization.XmlAttribute()]
        public FileAction FailureAction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 成功运行但状态为带有错误时事件输入文件的动作. 为Rename和Move 时文件操作是如何的.
        /// </summary>
        [System.ComponentModel.DefaultValue(FileOperation.Serialize)]
        [System.Xml.Serialization.XmlAttribute]
        public FileOperation FailureActionFileOperation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 运行命令运行成功但状态为带有错误时事件输入文件Move后目标文件夹.
        /// 为None是和Delete时不会用到.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public FolderTarget FailureMoveToFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets 运行命令运行成功但状态为带有错误时事件输入文件rename时重命名扩展名.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        [System.ComponentModel.DefaultValue("failed")]
        public string FailureRenameExtension
        {
            get
            {
                return _failureRenameExtension;
            }
            set
            {
                _failureRenameExtension = value == null ? string.Empty : value;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// 自定义序列化和反序列化属性：判断对象中某个属性是否要进行序列化. 返回值为真则序列化.
        /// </summary>
        /// <returns>是/否.</returns>
        public bool ShouldSerializeDetectedFileSortOrderList()
        {
            return this.DetectedFileSortOrderList.Count > 0;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FileTriggerIntegration()
        {
            InitializeProperties_FileTriggerIntegration();
        }
        #endregion

        #region Private fields

        private bool _multipleServerScanning;
        private string _failureRenameExtension;
        private static readonly string _multiScanLockFileName = "___cmdrScan";

        #endregion

        #region Integration overridden methods

        /// <summary>
        /// Validate Exceptions:
        /// Exception1: InvalidIntegrationActionException
        /// Reason1: Filter, DetectionExtension, FailureRenameExtension contain unresolved variables.
        /// Exception2: InvalidIntegrationActionException
        /// Reason2: Invalid Filter, DetectionExtension or FailureRenameExtension.
        /// Exception3: InvalidIntegrationActionException
        /// Reason3: Scan folder does not exist.
        /// Reason4: Invalid detection extension.
        /// Reason5: Invalid failure rename extension.        
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            FileTriggerIntegration fileTriggerIntegrationProperties = actionProperties as FileTriggerIntegration;
            FileTriggerIntegrationState state = new FileTriggerIntegrationState(fileTriggerIntegrationProperties);

            //Event raised when the scan window is signalled.
            //New Event is fired immediately on first loop.
            var scanEvent = new AutoResetEvent(true);

            //用于扫描文件夹(可能多线程), 向主线程汇报扫描过程中的错误.
            var errorEvent = new AutoResetEvent(false);

            ScanFolderEventSource scanFolderEventSource = null;

            //RenameIndexCache 仅被Rename和Move使用到
            if (fileTriggerIntegrationProperties.DetectionAction == FileAction.Rename ||
                fileTriggerIntegrationProperties.DetectionAction == FileAction.Move ||
                fileTriggerIntegrationProperties.FailureAction == FileAction.Rename ||
                fileTriggerIntegrationProperties.FailureAction == FileAction.Move)
            {
                state.FileRenameIndexCache = actionContext.FileRenameIndexCache;
            }

            OnRunVariableSubstituteAndValidate(state, actionContext);

            state.MultiScanLockFileTarget = fileTriggerIntegrationProperties.MultipleServerScanning
                ? ConvertToFileTarget(Path.Combine(state.ScanFolder.Path, _multiScanLockFileName), state.ScanFolder.FileSystem, false, true)
                : null;

            var scanFolder = state.ScanFolder.Folder;
            try
            {
                var filterRegex = FileDetectionUtility.GetFilterRegex(state.Filter, fileTriggerIntegrationProperties.FilterType);
                var encoding = fileTriggerIntegrationProperties.Encoding.ToSystemTextEncoding();
                scanFolderEventSource = new ScanFolderEventSource(state.ScanFolder, fileTriggerIntegrationProperties.DetectionMethod, filterRegex, fileTriggerIntegrationProperties.IncludeSubFolders, fileTriggerIntegrationProperties.PollingInterval);
                scanFolderEventSource.ScanFolderEventHandler += (sender, eventargs) => scanEvent.Set();
                scanFolderEventSource.ScanFolderError += (sender, eventArgs) =>
                    {
                        if (eventArgs.IsWarning)
                        {
                            WriteMessage(actionContext, ActionMessageLevel.Warning, eventArgs.Message);
                        }
                        else
                        {
                            WriteMessage(actionContext, ActionMessageLevel.Error, eventArgs.Message);
                        }

                        errorEvent.Set();
                    };

                List<string> eventFileNameList = null;
                while (this.KeepRunning && (eventFileNameList != null && eventFileNameList.Count > 0
                    || WaitForNextEvent(scanEvent, errorEvent)))
                {
                    this.ThrowIfCanceled();
                    ActionContext cloneContext = actionContext.Clone();

                    if (eventFileNameList == null || eventFileNameList.Count == 0)
                    {
                        eventFileNameList = FileDetectionUtility.GetSortedFileList(cloneContext, scanFolder, filterRegex, fileTriggerIntegrationProperties.IncludeSubFolders, fileTriggerIntegrationProperties.DetectedFileSortOrderList, fileTriggerIntegrationProperties, this.CancelToken, _multiScanLockFileName);

                        if (eventFileNameList == null || eventFileNameList.Count <= 0)
                        {
                            continue;
                        }

                        RemoveUselessLockedFileTimeStamp(state, eventFileNameList);
                    }

                    var eventFilePath = eventFileNameList[0];
                    eventFileNameList.RemoveAt(0);
                    var eventFileTarget = ConvertToFileTarget(eventFilePath, state.ScanFolder.FileSystem, true, false);

                    if (OnRunCheckFileCondition(state, eventFileTarget, scanFolderEventSource))
                    {
                        //provide transaction identity for integration actions
                        Guid integrationTransactionId = Guid.NewGuid();
                        MarkIntegrationEvent(integrationTransactionId);

                        Seagull.Repository.FileTargets.FileTarget newEventFileTarget = null;
                        string eventData = null;
                        bool isDetectionActionSuccessful = false;
                        using (TriggerFileToken triggerFileToken = TriggerFileToken.AcquireTriggerFileToken(eventFilePath, state.MultiScanLockFileTarget, this.CancelToken, out isDetectionActionSuccessful))
                        {
                            if (triggerFileToken == null)
                            {
                                if (isDetectionActionSuccessful)
                                {
                                    eventFileNameList.Insert(0, eventFilePath);
                                }

                                this.CancelToken.WaitHandle.WaitOne(200);

                                continue;
                            }
                            else
                            {
                                try
                                {
                                    eventData = OnRunPerformDetectionAction(cloneContext, state, eventFileTarget, encoding, scanFolderEventSource, out newEventFileTarget);
                                }
                                #region Exception handling
                                catch (Exception ex)
                                {
                                    if (!(ex is OperationCanceledException))
                                    {
                                        IncreaseTriggerCount(false);
                                        continue;
                                    }
                                }
                                #endregion
                            }
                        }

                        if (eventData != null)
                        {
                            bool triggerSuccessful = false;
                            try
                            {
                                #region Scenario1: Successfully read content of the file
                                if (!SetContextVariables(cloneContext, fileTriggerIntegrationProperties, eventFilePath, newEventFileTarget == null ? null : newEventFileTarget.Path, eventData))
                                {
                                    PerformFailureAction(cloneContext, state, eventData, encoding, eventFileTarget, newEventFileTarget);
                                    continue;
                                }

                                OnRunRunActionGroup(state, cloneContext, eventData, encoding, eventFileTarget, newEventFileTarget);
                                triggerSuccessful = this.Actions.RunSuccessfully;
                                #endregion
                            }
                            #region Exception handling

                            catch (Exception ex)
                            {
                                if (!(ex is OperationCanceledException))
                                {
                                    WriteMessage(cloneContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_FailedToProcessTriggerEventFile, Path.GetFileName(eventFilePath));
                                    WriteMessage(cloneContext, ActionMessageLevel.Trace, "Unexpected program failure. Exception:" + ex);
                                }

                                triggerSuccessful = false;
                            }

                            finally
                            {
                                IncreaseTriggerCount(triggerSuccessful);

                                //对于Action为Rename或Move, 并且Serialize时, 保持文件名的唯一性
                                //Unique file name requirement
                                UpdateFileRenameIndexCache(triggerSuccessful, state);
                            }
                            #endregion
                        }
                    }
                }
            }
            finally
            {
                if (scanFolderEventSource != null)
                {
                    scanFolderEventSource.Dispose();
                }
            }
            return base.OnRun(actionContext, actionProperties);
        }

        private bool OnRunCheckFileCondition(FileTriggerIntegrationState state, FileTarget eventFileTarget, ScanFolderEventSource eventSource)
        {
            double detectedFileAgeDelayTimeout = double.NaN;

            //如果文件创建时间不够久则认为文件不满足条件不能进行监测
            if (!FileDetectionUtility.CheckFileCondition(state.Properties.DetectedFileMinimumSize, state.Properties.DetectedFileMaximumSize, state.Properties.DetectedFileAge, eventFileTarget, CancelToken, out detectedFileAgeDelayTimeout))
            {
                if (!double.IsNaN(detectedFileAgeDelayTimeout) && detectedFileAgeDelayTimeout > 0)
                {
                    eventSource.FireScanEventAfter(detectedFileAgeDelayTimeout);
                }

                return false;
            }

            return true;
        }

        private string OnRunPerformDetectionAction(ActionContext actionContext, FileTriggerIntegrationState state, FileTarget oldEventFileTarget, Encoding encoding, ScanFolderEventSource eventSource, out FileTarget newEventFileTarget)
        {
            newEventFileTarget = null;
            var actualOldEventFileTargetPath = oldEventFileTarget.Path;
            try
            {
                //Read file contents
                GetFileDateTimes(oldEventFileTarget, 
                    ref state.TriggerEventFileCreationTime,
                    ref state.TriggerEventFileLastWriteTime,
                    ref state.TriggerEventFileLastAccessTime);

                var eventData = ReadTriggerEventFileContents(actionContext, state, oldEventFileTarget, encoding, eventSource);

                if (eventData != null)
                {
                    //Perform detection action
                    newEventFileTarget = PerformDetectionAction(actionContext, state, oldEventFileTarget);
                    UpdateLockedFileTimeStamp(actionContext, state, actualOldEventFileTargetPath, false, state.Properties.LockedFileTimeout);

                    return eventData;
                } 
            }
            #region Exception handling

            catch (Exception ex)
            {
                WriteMessage(actionContext, ActionMessageLevel.Trace, "Failed in processing '{0}', exception = '{1}'", oldEventFileTarget.Path, ex);

                throw;
            }
            #endregion

            return null;
        }

        private IntegrationActionStatus OnRunRunActionGroup(FileTriggerIntegrationState state, ActionContext actionContext, string eventData, Encoding encoding, FileTarget oldEventFileTarget, FileTarget newEventFileTarget)
        {
            var actionsStatus = IntegrationActionStatus.Created;
            RunActions(actionContext);
            actionsStatus = this.Actions.Status;
            switch (actionsStatus)
            {
                case IntegrationActionStatus.Canceled:
                    PerformFailureActionNone(actionContext, state, eventData, encoding, oldEventFileTarget, newEventFileTarget);
                    break;
                case IntegrationActionStatus.Faulted:
                    string errorMsg = string.Format(Resources.Msg_FileTriggerIntegration_FailedToProcessTriggerEventFile, Path.GetFileName(oldEventFileTarget.Path));
                    WriteMessage(actionContext, ActionMessageLevel.Error, errorMsg);
                    PerformFailureAction(actionContext, state, eventData, encoding, oldEventFileTarget, newEventFileTarget);
                    break;
            }
            return actionsStatus;
        }

        #region Helper methods for OnRun

        #region OnRun Helper

        private void OnRunVariableSubstituteAndValidate(FileTriggerIntegrationState state, ActionContext actionContext)
        {
            var actionProperties = state.Properties;

            //================================================
            //ScanFolder
            state.ScanFolder = (dynamic)state.ScanFolder.ResolveFileSystem(actionContext.Variables);
            state.ScanFolder.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(state.ScanFolder.Path);
            
            if(FolderTarget.IsPathNullOrWhiteSpace(state.ScanFolder))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_ScanFolderIsEmpty, this.DisplayName);
            }

            ValidateScanFolder(actionContext, state.ScanFolder, actionProperties);

            //================================================
            //Filter
            state.Filter = ((VariableDictionary)actionContext.Variables).SubstituteTwice(actionProperties.Filter);
            FileDetectionUtility.ValidateFilter(state.Filter, actionProperties);

            //================================================
            //DetectionExtensioin
            state.DetectionExtension = actionProperties.DetectionExtension;
            if (actionProperties.DetectionAction == FileAction.Rename ||
                actionProperties.DetectionAction == FileAction.Move)
            {
                if (DynamicConcurrentDictionary.HasUnresolvedVariables(state.DetectionExtension))
                {
                    state.DetectionExtension = ((VariableDictionary)actionContext.Variables).SubstituteTwice(state.DetectionExtension);
                    ValidateDetectionExtension(state.DetectionExtension, state.Filter, actionProperties.FilterType, actionProperties.DisplayName);
                }
            }
            //允许用户填入 .xml 这样的扩展名
            if (!string.IsNullOrEmpty(state.DetectionExtension))
            {
                state.DetectionExtension = state.DetectionExtension.TrimStart('.');
            }

            //================================================
            state.MoveToFolder = FolderTarget.IsPathNullOrWhiteSpace(actionProperties.MoveToFolder) ? state.ScanFolder : actionProperties.MoveToFolder;
            if (actionProperties.DetectionAction == FileAction.Move && state.MoveToFolder.Path != state.ScanFolder.Path)
            {
                //Substitute variables for Directory
                if (DynamicConcurrentDictionary.HasUnresolvedVariables(state.MoveToFolder.Path)
                    || state.MoveToFolder.FileSystem.IsUnresolvedFileSystem)
                {
                    state.MoveToFolder.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(state.MoveToFolder.Path);
                    state.MoveToFolder.FileSystem = state.MoveToFolder.FileSystem.Substitute(actionContext.Variables);
                    bool isFailureMoveTo = false;
                    ValidateMoveToFolder(actionContext, state.MoveToFolder, actionProperties.DisplayName, isFailureMoveTo);
                }
            }


            state.FailureMoveToFolder = FolderTarget.IsPathNullOrWhiteSpace(actionProperties.FailureMoveToFolder) ? state.ScanFolder : actionProperties.FailureMoveToFolder;
            if (actionProperties.FailureAction == FileAction.Rename || actionProperties.FailureAction == FileAction.Move)
            {
                if (state.FailureMoveToFolder.Path != state.ScanFolder.Path)
                {
                    //Substitute variables for Directory
                    if (DynamicConcurrentDictionary.HasUnresolvedVariables(state.FailureMoveToFolder.Path)
                        || state.FailureMoveToFolder.FileSystem.IsUnresolvedFileSystem)
                    {
                        state.FailureMoveToFolder.Path = ((VariableDictionary)actionContext.Variables).SubstituteTwice(state.FailureMoveToFolder.Path);
                        state.FailureMoveToFolder.FileSystem = state.FailureMoveToFolder.FileSystem.Substitute(actionContext.Variables);
                        bool isFailureMoveTo = true;
                        ValidateMoveToFolder(actionContext, state.FailureMoveToFolder, actionProperties.DisplayName, isFailureMoveTo);
                    }
                }
            }

            //================================================
            state.FailureRenameExtension = actionProperties.FailureRenameExtension;
            if (actionProperties.FailureAction == FileAction.Rename || actionProperties.FailureAction == FileAction.Move)
            {
                if (DynamicConcurrentDictionary.HasUnresolvedVariables(state.FailureRenameExtension))
                {
                    state.FailureRenameExtension = ((VariableDictionary)actionContext.Variables).SubstituteTwice(state.FailureRenameExtension);
                    ValidateFailureRenameExtension(state.FailureRenameExtension, actionProperties.DisplayName);
                }
            }
            //允许用户填入 .failed 这样的扩展名
            if (!string.IsNullOrEmpty(state.FailureRenameExtension))
            {
                state.FailureRenameExtension = state.FailureRenameExtension.TrimStart('.');
            }
        }

        #endregion

        #region OnRunPerformDetectionAction

        private bool RestoreDeletedFile(FileTriggerIntegrationState state, FileTarget fileTarget, string contents, Encoding encoding)
        {
            var restored = false;

            //Method1: Reclaim RecycleBin
            try
            {
                fileTarget.Undelete();
                restored = true;
            }
            catch
            {
                //Method2: Write buffered contents
                restored = WriteToFileSafely(fileTarget, contents, encoding, state.MultiScanLockFileTarget);
            }

            SetFileDateTimes(fileTarget,
                state.TriggerEventFileCreationTime,
                state.TriggerEventFileLastWriteTime,
                state.TriggerEventFileLastAccessTime);

            return restored;
        }

        #region File operation, used by OnRunPerformDetectionAction
        private static bool WriteToFileSafely(FileTarget fileFullPath, string contents, Encoding encoding, FileTarget multiScanLockFileTarget)
        {
            for (int i = 0; i < 20; i++)
            {
                using (var triggerFileToken = TriggerFileToken.AcquireTriggerFileToken(fileFullPath.Path, multiScanLockFileTarget, CancellationToken.None))
                {
                    if (triggerFileToken == null)
                    {
                        Thread.Sleep(200 + new System.Random().Next(300));
                        continue;
                    }

                    try
                    {
                        fileFullPath.Write(contents, encoding);
                        return true;
                    }
                    catch
                    {
                    }
                }
            }     
           
            return false;
        }

        private static bool MoveFileSafely(FileTarget fromFile, FileTarget toFile, FileTarget multiScanLockFileTarget)
        {
            for (int i = 0; i < 20; i++)
            {
                using (var triggerFileToken = TriggerFileToken.AcquireTriggerFileToken(toFile.Path, multiScanLockFileTarget, CancellationToken.None))
                {
                    if (triggerFileToken == null)
                    {
                        Thread.Sleep(200 + new System.Random().Next(300));
                        continue;
                    }

                    return MoveFileNoException(fromFile, toFile);
                }
            }

            return false;
        }

        private static bool DeleteFileSafely(FileTarget fileTarget, FileTarget multiScanLockFileTarget)
        {
            for (int i = 0; i < 20; i++)
            {
                using (var triggerFileToken = TriggerFileToken.AcquireTriggerFileToken(fileTarget.Path, multiScanLockFileTarget, CancellationToken.None))
                {
                    if (triggerFileToken == null)
                    {
                        Thread.Sleep(200 + new System.Random().Next(300));
                        continue;
                    }

                    return DeleteFileNoException(fileTarget);
                }
            }

            return false;
        }

        private static bool MoveFileNoException(FileTarget fromFile, FileTarget toFile)
        {
            try
            {
                FileTarget.Move(fromFile, toFile, false, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool DeleteFileNoException(FileTarget fileTarget)
        {
            try
            {
                fileTarget.Delete();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        private void UpdateLockedFileTimeStamp(ActionContext actionContext, FileTriggerIntegrationState state,
            string fileName, bool bLocked, int lockedFileTimeOutMs)
        {
            if (bLocked)
            {
                bool timedOut = false;
                DateTime fileAppearTime;
                if (state.LockedFileTimeStampDictionary.TryGetValue(fileName, out fileAppearTime))
                {
                    timedOut = new TimeSpan(0, 0, 0, 0, lockedFileTimeOutMs) < DateTime.Now.ToUniversalTime() - fileAppearTime;
                }

                if (timedOut)
                {
                    WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_FileTriggerIntegration_FileIsLocked,
                   fileName, lockedFileTimeOutMs / 1000);
                }

                if (!state.LockedFileTimeStampDictionary.ContainsKey(fileName) || timedOut)
                {
                    state.LockedFileTimeStampDictionary[fileName] = DateTime.Now.ToUniversalTime();
                }
            }
            else
            {
                state.LockedFileTimeStampDictionary.Remove(fileName);
            }
        }

        private void RemoveUselessLockedFileTimeStamp(FileTriggerIntegrationState state, List<string> fileNameList)
        {
            List<string> uselessFileNameList = new List<string>();
            foreach (var x in state.LockedFileTimeStampDictionary.Keys)
            {
                if (fileNameList.IndexOf(x) == -1)
                {
                    uselessFileNameList.Add(x);
                }
            }

            if (uselessFileNameList.Count() > 0)
            {
                foreach (var x in uselessFileNameList)
                {
                    state.LockedFileTimeStampDictionary.Remove(x);
                }
            }
        }

        private static void GetFileDateTimes(FileTarget fileTarget, 
            ref DateTime? fileCreationTime, 
            ref DateTime? fileLastWriteTime, 
            ref DateTime? fileLastAccessTime)
        {
            RepositoryFile fileHandle = fileTarget.File;

            try
            {
                fileCreationTime = fileHandle.FileInfo.CreationTime;
                if (fileCreationTime == DateTime.MinValue)
                {
                    fileCreationTime = null;
                }
            }
            catch (NotSupportedException)
            {
                fileCreationTime = null;
            }

            try
            {
                fileLastWriteTime = fileHandle.FileInfo.LastWriteTime;
            }
            catch (NotSupportedException)
            {
                fileLastWriteTime = null;
            }

            try
            {
                fileLastAccessTime = fileHandle.FileInfo.LastAccessTime;
            }
            catch (NotSupportedException)
            {
                fileLastAccessTime = null;
            }
        }

        private static void SetFileDateTimes(FileTarget fileTarget,
            DateTime? fileCreationTime,
            DateTime? fileLastWriteTime,
            DateTime? fileLastAccessTime)
        {
            RepositoryFile fileHandle = fileTarget.File;

            if (fileCreationTime != null)
            {
                try
                {
                    fileHandle.FileInfo.CreationTime = (DateTime)fileCreationTime;
                }
                catch (NotSupportedException)
                {
                }
            }

            if (fileLastWriteTime != null)
            {
                try
                {
                    fileHandle.FileInfo.LastWriteTime = (DateTime)fileLastWriteTime;
                }
                catch (NotSupportedException)
                {
                }
            }

            if (fileLastAccessTime != null)
            {
                try
                {
                    fileHandle.FileInfo.LastAccessTime = (DateTime)fileLastAccessTime;
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        private string ReadTriggerEventFileContents(ActionContext actionContext, FileTriggerIntegrationState state, FileTarget eventFileTarget, Encoding encoding, ScanFolderEventSource eventSource)
        {
            string contents = null;

            try
            {
                contents = eventFileTarget.ReadString(encoding, false);
            }
            #region Exception Handling

            catch (OutOfMemoryException)
            {
                WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileTooBig, Path.GetFileName(eventFileTarget.Path));
                DeleteFileNoException(eventFileTarget);
            }
            catch (UnauthorizedAccessException ex)
            {
                WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailToRead_Permission,
                    Path.GetFileName(eventFileTarget.Path), ex.FlattenMessage());
            }
            catch (Exception ex)
            {
                if (CancelToken.IsCancellationRequested == false)
                {
                    //File exists but read possibly failed due to lock
                    if (eventFileTarget.File.Exists(CancelToken))
                    {
                        var isLocked = IsFileLocked(eventFileTarget);
                        UpdateLockedFileTimeStamp(actionContext, state, eventFileTarget.Path, isLocked, state.Properties.LockedFileTimeout);
                        if (isLocked)
                        {
                            eventSource.FireScanEventAfter(state.Properties.LockedFileTimeout);
                            return null;
                        }

                        if (eventFileTarget.File.Exists(CancelToken))
                        {
                            WriteMessage(actionContext, ActionMessageLevel.Trace, "Failed to read '{0}', exception = '{1}'", eventFileTarget.Path, ex);
                        }
                    }
                }
            }

            #endregion 

            return contents;
        }

        private static bool IsFileLocked(FileTarget fileTarget)
        {
            if (fileTarget.File.Exists(fileTarget.CancelToken))
            {
                RepositoryFile file = fileTarget.File;
                try
                {
                    return !file.Lock();
                }
                #region Exception handling
                catch
                {
                    return false;
                }
                #endregion
                finally
                {
                    file.Unlock();
                }
            }

            return false;
        }

        private bool SetContextVariables(ActionContext actionContext, FileTriggerIntegration actionProperties,
            string oldEventFileFullPath, string newEventFileFullPath, string eventData)
        {
            actionContext.Variables["EventDate"] = DateTime.Now.ToString("M/d/yyyy");
            actionContext.Variables["EventTime"] = DateTime.Now.ToString("H:mm:ss");
            actionContext.Variables["InitialEventData"] = eventData;
            actionContext.Variables["DetectedFileName"] = System.IO.Path.GetFileName(oldEventFileFullPath);
            actionContext.Variables["DetectedFileNameWithoutExtension"] = System.IO.Path.GetFileNameWithoutExtension(oldEventFileFullPath);
            actionContext.Variables["DetectedFilePath"] = oldEventFileFullPath;
            actionContext.Variables["DetectedFileFolder"] = Path.AppendDirectorySeparator(Path.GetDirectory(oldEventFileFullPath));
            string finalEventFileFullPath = oldEventFileFullPath;
            if (actionProperties.DetectionAction == FileAction.Rename || actionProperties.DetectionAction == FileAction.Move)
            {
                finalEventFileFullPath = newEventFileFullPath;
            }

            actionContext.Variables["FileName"] = System.IO.Path.GetFileName(finalEventFileFullPath);
            actionContext.Variables["FileNameWithoutExtension"] = System.IO.Path.GetFileNameWithoutExtension(finalEventFileFullPath);
            actionContext.Variables["FilePath"] = finalEventFileFullPath;
            actionContext.Variables["FileFolder"] = Path.AppendDirectorySeparator(Path.GetDirectory(finalEventFileFullPath));
            actionContext.Variables["FileStorageSite"] = actionProperties.ScanFolder.FileSystem;

            try
            {
                actionProperties.ContentData.SaveToVariables(eventData, actionContext.Variables, "EventData");
                return true;
            }
            catch (Exception ex)
            {
                WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileDataNotInCorrectFormat, Path.GetFileName(oldEventFileFullPath), actionProperties.ContentData.ContentDataType.ToUserString(), ex.Message);
            }

            return false;
        }

        private bool WaitForNextEvent(AutoResetEvent autoResetEvent, AutoResetEvent errorEvent)
        {
            if (!KeepRunning)
            {
                return false;
            }

            var waitEvent = WaitHandle.WaitAny(new WaitHandle[]
                {
                    CancelToken.WaitHandle,
                    errorEvent,
                    autoResetEvent
                });

            switch (waitEvent)
            {
                case 0:
                    this.ThrowIfCanceled();
                    break;
                case 1:
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the new target, return null if no target.
        /// </summary>
        private FileTarget PerformDetectionAction(ActionContext actionContext, FileTriggerIntegrationState state, FileTarget oldEventFileTarget)
        {
            switch (state.Properties.DetectionAction)
            {
                case FileAction.None:
                    return null;

                case FileAction.Delete:
                    try
                    {
                        oldEventFileTarget.Delete();
                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_TriggerEventFileDeleted, Path.GetFileName(oldEventFileTarget.Path));
                        return null;
                    }
                    #region Exception handling
                    catch (Exception ex)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileDeleted_Failure, Path.GetFileName(oldEventFileTarget.Path), ex.Message);
                        throw;
                    }
                    #endregion

                case FileAction.Move:
                    try
                    {
                        FileTarget newEventFileTarget = null;
                        GetMoveActionNewEventFileTarget(oldEventFileTarget.Path, state.MoveToFolder, state.DetectionExtension, state.Properties.DetectionActionFileOperation, state.FileRenameIndexCache, true, null, out newEventFileTarget, out state.DetectionFilePathRenameRecord);
                        oldEventFileTarget.Move(newEventFileTarget, true);
                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_TriggerEventFileMoved, Path.GetFileName(oldEventFileTarget.Path), newEventFileTarget.Path);
                        return newEventFileTarget;
                    }
                    #region Exception handling

                    catch (PathTooLongException)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileMove_NewNameTooLong, Path.GetFileName(oldEventFileTarget.Path), state.MoveToFolder.Path);
                        DeleteFileNoException(oldEventFileTarget);
                        throw;
                    }
                    catch (RepositoryException)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileMove_Failure_FromRepository, Path.GetFileName(oldEventFileTarget.Path), state.MoveToFolder.Path, WindowsIdentity.GetCurrent().Name);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileMove_Failure, Path.GetFileName(oldEventFileTarget.Path), state.MoveToFolder.Path, ex.Message);
                        throw;
                    }
                    #endregion

                default:
                    FileTarget newEventFileTargetForRename = null;
                    try
                    {
                        GetRenameActionNewEventFileTarget(oldEventFileTarget.Path, state.ScanFolder, state.DetectionExtension, state.Properties.DetectionActionFileOperation, state.FileRenameIndexCache, true, null, out newEventFileTargetForRename, out state.DetectionFilePathRenameRecord);
                        oldEventFileTarget.Move(newEventFileTargetForRename, true);
                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_TriggerEventFileRenamed, Path.GetFileName(oldEventFileTarget.Path), Path.GetFileName(newEventFileTargetForRename.Path));
                        return newEventFileTargetForRename;
                    }
                    #region Exception handling
                    catch (PathTooLongException)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileRename_NewNameTooLong, Path.GetFileName(oldEventFileTarget.Path), Path.GetFileName(newEventFileTargetForRename.Path));
                        DeleteFileNoException(oldEventFileTarget);
                        throw;
                    }
                    catch (RepositoryException)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileRename_Failure_FromRepository, Path.GetFileName(oldEventFileTarget.Path), Path.GetFileName(newEventFileTargetForRename.Path), WindowsIdentity.GetCurrent().Name);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileRename_Failure, Path.GetFileName(oldEventFileTarget.Path), Path.GetFileName(newEventFileTargetForRename.Path), ex.Message);
                        throw;
                    }
                    #endregion
            }
        }
        #endregion

        #region PerformFailureAction Helper
        private void PerformFailureAction(ActionContext actionContext, FileTriggerIntegrationState state, string eventData, Encoding encoding, FileTarget oldEventFileTarget, FileTarget newEventFileTarget)
        {
            switch (state.Properties.FailureAction)
            {
                case FileAction.None:
                    PerformFailureActionNone(actionContext, state, eventData, encoding, oldEventFileTarget, newEventFileTarget);
                    break;
                case FileAction.Delete:
                    PerformFailureActionDelete(actionContext, state, oldEventFileTarget, newEventFileTarget);
                    break;
                case FileAction.Move:
                default:
                    PerformFailureActionRenameMove(actionContext, state, eventData, encoding, oldEventFileTarget, newEventFileTarget);
                    break;
            }
        }

        private void PerformFailureActionNone(ActionContext actionContext, FileTriggerIntegrationState state, string eventData, Encoding encoding, FileTarget oldEventFileTarget, FileTarget newEventFileTarget)
        {
            bool ret = false;
            FileTarget oldEventFileTargetForMove_FledOnly = ConvertToFileTarget(oldEventFileTarget.Path, oldEventFileTarget.FileSystem, false, true);

            switch (state.Properties.DetectionAction)
            {
                case FileAction.None:
                    ret = oldEventFileTargetForMove_FledOnly.File.Exists(CancelToken) ||
                        RestoreDeletedFile(state, oldEventFileTargetForMove_FledOnly, eventData, encoding);
                    break;
                case FileAction.Delete:
                    ret = RestoreDeletedFile(state, oldEventFileTargetForMove_FledOnly, eventData, encoding);
                    break;
                case FileAction.Move:
                default:
                    FileTarget newFileTargetForMove = ConvertToFileTarget(newEventFileTarget.Path, newEventFileTarget.FileSystem, false, true);
                    ret = MoveFileSafely(newFileTargetForMove, oldEventFileTargetForMove_FledOnly, state.MultiScanLockFileTarget);
                    break;
            }

            if (ret)
            {
                if (Actions.Status == IntegrationActionStatus.Canceled && state.Properties.DetectionAction != FileAction.None)
                {
                    WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_TriggerEventFileRestoreForCancel, Path.GetFileName(oldEventFileTarget.Path));
                }
            }
            else
            {
                if (Actions.Status == IntegrationActionStatus.Canceled)
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailToRestore, oldEventFileTarget.Path);
                }
                else
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailureActionNoneError, oldEventFileTarget.Path);
                }
            }
        }

        private void PerformFailureActionDelete(ActionContext actionContext, FileTriggerIntegrationState state, FileTarget oldEventFileTarget, FileTarget newEventFileTarget)
        {
            bool ret = true;

            switch (state.Properties.DetectionAction)
            {
                case FileAction.None:
                    FileTarget oldEventFileTargetForDelete = ConvertToFileTarget(oldEventFileTarget.Path, oldEventFileTarget.FileSystem, false, true);
                    ret = DeleteFileSafely(oldEventFileTargetForDelete, state.MultiScanLockFileTarget);
                    break;
                case FileAction.Delete:
                    ret = true;
                    break;
                case FileAction.Move:
                default:
                    FileTarget newFileTargetForDelete = ConvertToFileTarget(newEventFileTarget.Path, newEventFileTarget.FileSystem, false, true);
                    ret = DeleteFileSafely(newFileTargetForDelete, state.MultiScanLockFileTarget);
                    break;
            }

            if (!ret)
            {
                WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailureActionDeleteError, oldEventFileTarget.Path);
            }
        }

        private void PerformFailureActionRenameMove(ActionContext actionContext, FileTriggerIntegrationState state, string eventData, Encoding encoding, FileTarget oldEventFileTarget, FileTarget newEventFileTarget)
        {
            bool ret = true;
            FileTarget newEventFileTargetForDestroyer = null;
            try
            {
                switch (state.Properties.FailureAction)
                {
                    case FileAction.Move:
                        GetMoveActionNewEventFileTarget(oldEventFileTarget.Path, state.FailureMoveToFolder, state.FailureRenameExtension, state.Properties.FailureActionFileOperation, state.FileRenameIndexCache, false, newEventFileTarget, out newEventFileTargetForDestroyer, out state.FailureFilePathRenameRecord);
                        break;
                    case FileAction.Rename:
                        GetRenameActionNewEventFileTarget(oldEventFileTarget.Path, state.ScanFolder, state.FailureRenameExtension, state.Properties.FailureActionFileOperation, state.FileRenameIndexCache, false, newEventFileTarget, out newEventFileTargetForDestroyer, out state.FailureFilePathRenameRecord);
                        break;
                }
            }
            catch (PathTooLongException)
            {
                switch (state.Properties.FailureAction)
                {
                    case FileAction.Move:
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_FailedTriggerEventFileMove_NewNameTooLong, Path.GetFileName(oldEventFileTarget.Path), state.FailureMoveToFolder.Path);
                        break;
                    case FileAction.Rename:
                        WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_FailedTriggerEventFileRename_NewNameTooLong, Path.GetFileName(oldEventFileTarget.Path), Path.GetFileName(newEventFileTargetForDestroyer.Path));
                        break;
                }

                return;
            }

            switch (state.Properties.DetectionAction)
            {
                case FileAction.None:
                    FileTarget oldEventFileTargetForDestroyer_None = ConvertToFileTarget(oldEventFileTarget.Path, oldEventFileTarget.FileSystem, false, true);
                    ret = MoveFileSafely(oldEventFileTargetForDestroyer_None, newEventFileTargetForDestroyer, state.MultiScanLockFileTarget);
                    break;
                case FileAction.Delete:
                    ret = RestoreDeletedFile(state, newEventFileTargetForDestroyer, eventData, encoding);
                    break;
                case FileAction.Move:
                default:
                    FileTarget newEventFileTargetForDestroyer_Move = ConvertToFileTarget(newEventFileTarget.Path, newEventFileTarget.FileSystem, false, true);
                    ret = MoveFileSafely(newEventFileTargetForDestroyer_Move, newEventFileTargetForDestroyer, state.MultiScanLockFileTarget);
                    break;
            }

            if (!ret)
            {
                if (state.Properties.FailureAction == FileAction.Rename)
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailureActionRenameError, oldEventFileTarget.Path, newEventFileTargetForDestroyer.Path);
                }
                else
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_FileTriggerIntegration_TriggerEventFileFailureActionMoveError, oldEventFileTarget.Path, newEventFileTargetForDestroyer.Path);
                }
            }
        }

        #endregion

        #region Validate Helper

        private static void ValidateDetectionExtension(string detectionExtension, string filter, FilterType filterType, string displayName)
        {
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(detectionExtension))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidDetectionExtension_HasUnresolvedVariables, displayName, detectionExtension);
            }

            //搜索通配符所有字符都替换'a', 给予一个通过Filter的合法临时文件
            if (filterType == Integrations.FilterType.Wildcard)
            {
                string tempDetectionFile = filter;
                tempDetectionFile = tempDetectionFile.Replace('*', 'a');
                tempDetectionFile = tempDetectionFile.Replace('?', 'b');
                //将临时文件改为指定扩展名
                tempDetectionFile = System.IO.Path.ChangeExtension(tempDetectionFile, detectionExtension);

                //判断临时文件是否能匹配Filter条件
                Regex filterRegex = FileDetectionUtility.GetFilterRegex(filter, FilterType.Wildcard);

                if (filterRegex.IsMatch(tempDetectionFile))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidDetectionExtensionMatchFilterAgain, displayName, detectionExtension, filter);
                }
            }

            if (!string.IsNullOrEmpty(detectionExtension))
            {
                int iIndex1 = detectionExtension.IndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                if (iIndex1 >= 0)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidDetectionExtensionInvalidChars, displayName, detectionExtension, detectionExtension[iIndex1]);
                }
            }
        }

        private static void ValidateFailureRenameExtension(string failureRenameExtension, String displayName)
        {
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(failureRenameExtension))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidFailureExtension_HasUnresolvedVariables, displayName, failureRenameExtension);
            }

            if (!string.IsNullOrEmpty(failureRenameExtension))
            {
                int iIndex1 = failureRenameExtension.IndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                if (iIndex1 > -1)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidFailureExtensionInvalidChars, displayName, failureRenameExtension, failureRenameExtension[iIndex1]);
                }
            }
        }

        private void ValidateScanFolder(ActionContext actionContext, FolderTarget scanFolder, FileTriggerIntegration fileTriggerIntegration)
        {
            FileDetectionUtility.ValidateScanFolder(actionContext, scanFolder, fileTriggerIntegration);

            FileTarget multiScanLockFileTarget = ConvertToFileTarget(Path.Combine(scanFolder.Path, _multiScanLockFileName), scanFolder.FileSystem, true, true);
            DeleteFileNoException(multiScanLockFileTarget);

            FolderTarget multiScanLockFolderTarget = new FolderTarget
            {
                Path = Path.Combine(scanFolder.Path, _multiScanLockFileName),
                FileSystem = scanFolder.FileSystem,
                CancelToken = this.CancelToken
            };

            multiScanLockFolderTarget.Delete(true);

            if (multiScanLockFolderTarget.Exists())
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_ScanFolderContainsMultiScanLockFile, fileTriggerIntegration.DisplayName, _multiScanLockFileName, scanFolder.Path);
            }
        }


        private void ValidateMoveToFolder(ActionContext actionContext, FolderTarget moveToFolder, string displayName, bool isFailureMoveTo)
        {
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(moveToFolder.Path))
            {
                if (isFailureMoveTo)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_FailureMoveToFolder_HasUnresolvedVariables, displayName, moveToFolder.Path);
                }
                else
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_MoveToFolder_HasUnresolvedVariables, displayName, moveToFolder.Path);
                }
            }

            if (!moveToFolder.Folder.Exists(CancelToken))
            {
                try
                {
                    RepositoryFolder.NewFolder(moveToFolder.Path, moveToFolder.FileSystem.Settings);

                    if (isFailureMoveTo)
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_FailureMoveToFolderCreated, moveToFolder.Path);
                    }
                    else
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_FileTriggerIntegration_MoveToFolderCreated, moveToFolder.Path);
                    }
                }
                catch (PathTooLongException)
                {
                    if (isFailureMoveTo)
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_FailureMoveToFolderTooLong,
                            displayName, moveToFolder.Path, FileDetectionUtility.MaxDirectoryLength);
                    }
                    else
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_MoveToFolderTooLong,
                            displayName, moveToFolder.Path, FileDetectionUtility.MaxDirectoryLength);
                    }
                }
                catch (Exception ex)
                {
                    if (isFailureMoveTo)
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_FailureMoveToFolderCreationFailed,
                            displayName, moveToFolder.Path, ex.Message.TrimEnd());
                    }
                    else
                    {
                        throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_MoveToFolderCreationFailed,
                            displayName, moveToFolder.Path, ex.Message.TrimEnd());
                    }
                }
            }

            if (!moveToFolder.Folder.Exists(CancelToken))
            {
                if (isFailureMoveTo)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_FailureMoveToFolderNotFound,
                        displayName, moveToFolder.Path);
                }
                else
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_MoveToFolderNotFound,
                        displayName, moveToFolder.Path);
                }
            }

            if (!FileDetectionUtility.CheckFolderHasReadWritePermission(moveToFolder))
            {
                if (isFailureMoveTo)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_FailureMoveToFolderNoReadWritePermission,
                        displayName, moveToFolder.Path);
                }
                else
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_MoveToFolderNoReadWritePermission,
                        displayName, moveToFolder.Path);
                }
            }
        }
        #endregion
        #endregion

        #region Helper methods for OnRunPerformDetectionAction

        private void UpdateFileRenameIndexCache(bool isSuccess, FileTriggerIntegrationState state)
        {
            FileAction action = isSuccess ? state.Properties.DetectionAction : state.Properties.FailureAction;
            FileOperation operation = isSuccess ? state.Properties.DetectionActionFileOperation : state.Properties.FailureActionFileOperation;

            if (operation == FileOperation.Serialize)
            {
                if (action == FileAction.Move || action == FileAction.Rename)
                {
                    FileUtility.IncrementFileRenameIndexCache(state.FileRenameIndexCache, isSuccess ? state.DetectionFilePathRenameRecord : state.FailureFilePathRenameRecord);
                }
            }
        }

        private void GetMoveActionNewEventFileTarget(string oldEventFileTargetPath, FolderTarget newFolder, string newExtension,
            FileOperation collisionOperation, Cache<string, int> fileRenameIndexCache, bool cancellable, FileTarget allowedNewFileTarget, 
            out FileTarget newFileTarget, out FilePathRenameRecord filePathRenameRecord)
        {
            filePathRenameRecord = null;
            string fileName = Path.GetFileName(oldEventFileTargetPath);

            //newExtension == null || "" means dropping the file extension
            newExtension = newExtension == null ? string.Empty : newExtension;
            string newFile = Path.Combine(newFolder.Path, System.IO.Path.ChangeExtension(fileName, newExtension.Length == 0 ? null : newExtension));

            newFileTarget = ConvertToFileTarget(newFile, newFolder.FileSystem, cancellable, true);

            CancellationToken cancelToken = cancellable ? CancelToken : CancellationToken.None;
            if (collisionOperation != FileOperation.Serialize || fileRenameIndexCache.Get(newFile) == null)
            {
                //不冲突
                if ((allowedNewFileTarget != null && FileTarget.IsSamePath(allowedNewFileTarget, newFileTarget))|| !newFileTarget.File.ExistsOrReserved(CancelToken))
                {
                    return;
                }
            }

            if (collisionOperation == FileOperation.Replace)
            {
                //覆盖
                DeleteFileNoException(newFileTarget);
                if ((allowedNewFileTarget != null && FileTarget.IsSamePath(allowedNewFileTarget, newFileTarget)) || !newFileTarget.File.ExistsOrReserved(cancelToken))
                {
                    return;
                }
            }

            int iIndex1 = newExtension.Length == 0 ? newFile.Length : newFile.LastIndexOf("." + newExtension);

            //Unique file name requirement
            if (collisionOperation == FileOperation.Timestamp)
            {
                var timestampSuffix = DateTime.Now.ToString("(d.M.yyyy H.mm.ss.fff)");
                newFile = newFile.Insert(iIndex1, timestampSuffix);
                newFileTarget.Path = newFile;

                if ((allowedNewFileTarget != null && FileTarget.IsSamePath(allowedNewFileTarget, newFileTarget)) || !newFileTarget.File.ExistsOrReserved(cancelToken))
                {
                    return;
                }

                iIndex1 += timestampSuffix.Length;
            }

            //存在则获取RenameIndex
            int renameIndex = (int?)fileRenameIndexCache.Get(newFile) ?? 1; //Default to be 1

            //Unique file name requirement
            while (true)
            {
                newFileTarget.Path = newFile.Insert(iIndex1, "(" + renameIndex + ")");

                if ((allowedNewFileTarget != null && FileTarget.IsSamePath(allowedNewFileTarget, newFileTarget)) || !newFileTarget.File.ExistsOrReserved(cancelToken))
                {
                    fileRenameIndexCache.Set(newFile, renameIndex);
                    filePathRenameRecord = new FilePathRenameRecord(newFile, newFileTarget.Path, null, renameIndex);
                    break;
                }

                renameIndex++;
            }
        }

        private void GetRenameActionNewEventFileTarget(string oldEventFileTargetPath, FolderTarget scanFolder, string newExtension,
            FileOperation collisionOperation, Cache<string, int> fileRenameIndexCache, bool cancellable, FileTarget allowedNewFileTarget,
            out FileTarget newFileTarget, out FilePathRenameRecord filePathRenameRecord)
        {
            //Trim 兼容旧版本Trim文件名B.X.Y（末尾有空格）的判断
            //First trim the file name
            oldEventFileTargetPath = oldEventFileTargetPath.Trim();
            var oldEventFileTargetName = Path.GetFileName(oldEventFileTargetPath).Trim();
            var oldEventFileTargetNameIndex = oldEventFileTargetPath.LastIndexOf(oldEventFileTargetName);
            if (oldEventFileTargetNameIndex >= 0)
            {
                var oldFolder = oldEventFileTargetPath.Substring(0, oldEventFileTargetNameIndex);
                FolderTarget newFolder = new FolderTarget() { Path = oldFolder, FileSystem = scanFolder.FileSystem };
                GetMoveActionNewEventFileTarget(oldEventFileTargetName, newFolder, newExtension, collisionOperation, fileRenameIndexCache, cancellable, allowedNewFileTarget, out newFileTarget, out filePathRenameRecord);
            }
            else  //literally we'll never reach here. but just in case
            {
                GetMoveActionNewEventFileTarget(oldEventFileTargetPath, scanFolder, newExtension, collisionOperation, fileRenameIndexCache, cancellable, allowedNewFileTarget, out newFileTarget, out filePathRenameRecord);
            }
        }


        private FileTarget ConvertToFileTarget(string path, FileSystem fileSystem, bool cancellable, bool autoPurgeAfterDelete = true)
        {
            if(!autoPurgeAfterDelete)
            {
                var fileSystemForDestroyer = fileSystem.Clone();
                if(fileSystemForDestroyer is LibrarianFileSystem)
                {
                    ((LibrarianFileSystem)fileSystemForDestroyer).AutoPurgeAfterDelete = true;
                }

                fileSystem = fileSystemForDestroyer;
            }

            if (cancellable)
            {
                return new FileTarget { Path = path, FileSystem = fileSystem, CancelToken = CancelToken };
            }
            else
            {
                return new FileTarget { Path = path, FileSystem = fileSystem };
            }
        }

        private FolderTarget ConvertToFolderTarget(string path, FileSystem fileSystem, bool cancellable)
        {
            if (cancellable)
            {
                return new FolderTarget { Path = path, FileSystem = fileSystem, CancelToken = CancelToken };
            }
            else
            {
                return new FolderTarget { Path = path, FileSystem = fileSystem };
            }
        }
        #endregion

        /// <summary>
        /// 动态获取Variable.
        /// </summary>
        public override System.Collections.Generic.List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
        {
            var variableInfoList = base.GetBuiltInVariableInfoList(includeRuntimeVariables);
            if (includeRuntimeVariables)
            {
                variableInfoList.AddRange(GetBuiltInEventDataVariableInfoList(this.ContentData.ContentDataType));
                var strOld = @"c:\ScanFolder\EventFile.xml";
                var strNew = @"c:\NewFolder\EventFile.xml";

                variableInfoList.Add(new VariableInfo("DetectedFileName", typeof(String), System.IO.Path.GetFileName(strOld)));
                variableInfoList.Add(new VariableInfo("DetectedFileNameWithoutExtension", typeof(String), System.IO.Path.GetFileNameWithoutExtension(strOld)));
                variableInfoList.Add(new VariableInfo("DetectedFilePath", typeof(String), strOld));
                variableInfoList.Add(new VariableInfo("DetectedFileFolder", typeof(String), Path.AppendDirectorySeparator(Path.GetDirectory(strOld))));

                variableInfoList.Add(new VariableInfo("FileName", typeof(String), System.IO.Path.GetFileName(strNew)));
                variableInfoList.Add(new VariableInfo("FileNameWithoutExtension", typeof(String), System.IO.Path.GetFileNameWithoutExtension(strNew)));
                variableInfoList.Add(new VariableInfo("FilePath", typeof(String), strNew));
                variableInfoList.Add(new VariableInfo("FileFolder", typeof(String), Path.AppendDirectorySeparator(Path.GetDirectory(strNew))));

                variableInfoList.Add(new VariableInfo("FileStorageSite", typeof(FileSystem), null));
            }

            return variableInfoList;
        }

        /// <summary>
        /// Validate.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            if (this.DetectionMethod.HasFlag(DetectionMethod.Polling) && this.PollingInterval <= 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidPollingInterval, this.DisplayName, this.PollingInterval);
            }

            #region ScanFolder
            if (FolderTarget.IsPathNullOrWhiteSpace(this.ScanFolder))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_ScanFolderIsEmpty,
                  this.DisplayName);
            }
            //If not unresolved
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.ScanFolder.Path)
                && !this.ScanFolder.FileSystem.IsUnresolvedFileSystem)
            {
                ValidateScanFolder(null, ConvertToFolderTarget(this.ScanFolder.Path, this.ScanFolder.FileSystem, true), this);
            }
            #endregion

            //如果Filter中有变量存在，在OnValidate中不进行验证
            #region Filter
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.Filter))
            {
                FileDetectionUtility.ValidateFilter(this.Filter, this);
            }
            #endregion

            #region DetectionExtension
            if (this.DetectionAction == FileAction.Rename || 
                (this.DetectionAction == FileAction.Move && 
                ( FolderTarget.IsPathNullOrWhiteSpace(this.MoveToFolder)
                    || this.ScanFolder.Path == this.MoveToFolder.Path)))
            {
                if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.DetectionExtension))
                {
                    ValidateDetectionExtension(this.DetectionExtension, this.Filter, this.FilterType, this.DisplayName);
                }
            }
            #endregion

            #region Misc...
            if (this.LockedFileTimeout <= 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidLockedFileTimeout, this.DisplayName);
            }

            try
            {
                this.Encoding.ToSystemTextEncoding();
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidCodePage, this.DisplayName, this.Encoding, ex.Message);
            }

            if (this.DetectionAction == FileAction.Move && !FolderTarget.IsPathNullOrWhiteSpace(this.MoveToFolder) 
                && !DynamicConcurrentDictionary.HasUnresolvedVariables(this.MoveToFolder.Path) && !this.MoveToFolder.FileSystem.IsUnresolvedFileSystem)
            {
                bool isFailureMoveTo = false;
                ValidateMoveToFolder(null, this.MoveToFolder, this.DisplayName, isFailureMoveTo);
            }

            if (this.FailureAction == FileAction.Move && !FolderTarget.IsPathNullOrWhiteSpace(this.FailureMoveToFolder) 
                && !DynamicConcurrentDictionary.HasUnresolvedVariables(this.FailureMoveToFolder.Path) && !this.FailureMoveToFolder.FileSystem.IsUnresolvedFileSystem)
            {
                bool isFailureMoveTo = true;
                ValidateMoveToFolder(null, this.FailureMoveToFolder, this.DisplayName, isFailureMoveTo);
            }

            if (this.FailureAction == FileAction.Rename || this.FailureAction == FileAction.Move)
            {
                if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.FailureRenameExtension))
                {
                    ValidateFailureRenameExtension(this.FailureRenameExtension, this.DisplayName);
                }
            }


            if (this.DetectedFileMaximumSize > -1 && this.DetectedFileMinimumSize > -1 && this.DetectedFileMaximumSize < this.DetectedFileMinimumSize)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_FileTriggerIntegration_InvalidDetectedFileMaxMinSize,
                    this.DisplayName);
            }
            #endregion
        }

        internal new void WriteMessage(ActionContext actionContext, ActionMessageLevel messageLevel, string message, params object[] args)
        {
            base.WriteMessage(actionContext, messageLevel, message, args);
        }

        #endregion
    }
}
