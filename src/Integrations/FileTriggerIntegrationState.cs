using System;
using System.Collections.Generic;
using Seagull.Framework.Collections;
using Seagull.Integrations.Core;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// The resolved settings and working data of one run of a file trigger. ScanFolder is a copy,
    /// so resolving its variables leaves the configured folder as it was.
    /// </summary>
    internal class FileTriggerIntegrationState
    {
        public FileTriggerIntegration Properties;
        public FolderTarget ScanFolder;
        public FolderTarget MoveToFolder;
        public FolderTarget FailureMoveToFolder;
        public string Filter;
        public string DetectionExtension;
        public string FailureRenameExtension;
        public Cache<string, int> FileRenameIndexCache;
        public FileTarget MultiScanLockFileTarget;

        public DateTime? TriggerEventFileCreationTime;
        public DateTime? TriggerEventFileLastWriteTime;
        public DateTime? TriggerEventFileLastAccessTime;

        /// <summary>
        /// When each locked file was first found locked (UTC).
        /// </summary>
        public Dictionary<string, DateTime> LockedFileTimeStampDictionary = new Dictionary<string, DateTime>();

        public FilePathRenameRecord DetectionFilePathRenameRecord;
        public FilePathRenameRecord FailureFilePathRenameRecord;

        public FileTriggerIntegrationState(FileTriggerIntegration properties)
        {
            Properties = properties;
            ScanFolder = new FolderTarget() { FileSystem = properties.ScanFolder.FileSystem, Path = properties.ScanFolder.Path };
        }
    }
}
