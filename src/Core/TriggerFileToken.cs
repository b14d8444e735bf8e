using System;
using System.IO;
using System.Threading;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Core
{
    /// <summary>
    /// Reserves a trigger file's path in this process and, when several servers scan the folder,
    /// holds the folder's lock file. Disposing gives both back.
    /// </summary>
    internal class TriggerFileToken : IDisposable
    {
        private object _pathToken;
        private FileStream _lockFileStream;
        private FileTarget _lockFileTarget;

        private TriggerFileToken()
        {
        }

        public static TriggerFileToken AcquireTriggerFileToken(string path, FileTarget multiScanLockFileTarget, CancellationToken cancelToken)
        {
            bool isLockBusy;
            return AcquireTriggerFileToken(path, multiScanLockFileTarget, cancelToken, out isLockBusy);
        }

        /// <summary>
        /// Returns null when the path is reserved in this process, or when another server holds
        /// the lock file; only in the second case is isDetectionActionSuccessful true, so the
        /// caller tries the same file again soon.
        /// </summary>
        public static TriggerFileToken AcquireTriggerFileToken(string path, FileTarget multiScanLockFileTarget, CancellationToken cancelToken, out bool isDetectionActionSuccessful)
        {
            isDetectionActionSuccessful = false;
            cancelToken.ThrowIfCancellationRequested();

            var token = new TriggerFileToken();
            token._pathToken = ResourceTokenManager.Instance.AcquireToken(path, ResourceTokenManager.FilePathResourceType);
            if (token._pathToken == null)
                return null;

            if (multiScanLockFileTarget != null)
            {
                try
                {
                    // CreateNew fails while the file exists, on this machine or on a share.
                    token._lockFileStream = new FileStream(multiScanLockFileTarget.File.FullName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    token._lockFileTarget = multiScanLockFileTarget;
                }
                catch (IOException)
                {
                    token.Dispose();
                    isDetectionActionSuccessful = true;
                    return null;
                }
            }

            return token;
        }

        public void Dispose()
        {
            if (_lockFileStream != null)
            {
                _lockFileStream.Dispose();
                _lockFileStream = null;
                try
                {
                    _lockFileTarget.File.Delete();
                }
                catch (IOException)
                {
                }
            }

            ResourceTokenManager.Instance.ReleaseToken(_pathToken);
            _pathToken = null;
        }
    }
}
