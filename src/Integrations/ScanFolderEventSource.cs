/*
 * Watches a folder for files to process and raises ScanFolderEventHandler whenever work may be
 * waiting. Three sources feed FireScanFolderEvent: a file watcher inside the folder that is
 * filtered by the regex and exists only when Notification is requested, a repeating polling timer,
 * and the one-shot timers from FireScanEventAfter. A second watcher on the parent directory and a
 * 3-second availability timer track whether the folder itself exists, and call
 * EnableRaisingScanEvent to tear down or rebuild the file watcher and polling timer. Enabling,
 * availability checks and handler calls share _lockObj, and Dispose releases every watcher and
 * timer the instance holds.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Timers;
using Seagull.Framework.Logging;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Framework;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// This component is to monitor the specific folder and fires the event after new files have been detected in this folder.
    /// It uses event-based mechanism to monitor the folder when it is possible, otherwise uses polling.
    /// </summary>
    /// <remarks>No event is fired if the folder doesn't exist.</remarks>
    internal class ScanFolderEventSource : IDisposable
    {
        #region Private and internal members

        /// <summary>
        /// This event is raised when the new files in the Scan Folder need to be processed.
        /// </summary>
        public event EventHandler ScanFolderEventHandler;

        /// <summary>
        /// Raised after the parent-directory watcher reports an error and scanning has already been
        /// turned off; IsWarning carries over the watcher's own flag.
        /// </summary>
        public event EventHandler<ScanFolderErrorEventArgs> ScanFolderError;
        public class ScanFolderErrorEventArgs : EventArgs
        {
            public ScanFolderErrorEventArgs(string message)
            {
                this.Message = message;
            }
            public string Message { get; set; }
            public bool IsWarning { get; set; }
        }
        private static  Seagull.Framework.Logging.Log _log = new Seagull.Framework.Logging.Log();

        private FolderTarget _scanFolder;
        private DetectionMethod _detectionMethod;
        private Regex _filter;
        private bool _includeSubFolders;
        private int _pollingInterval;

        /// <summary>
        /// Watches files inside the scan folder; null while scanning is disabled or when
        /// Notification is not among the detection flags.
        /// </summary>
        private RepositoryWatcher _triggerEventFileWatcher;
        /// <summary>
        /// Watches the parent directory for changes to the scan folder itself; stays null when the
        /// path yields no parent or no folder name, e.g. a root path.
        /// </summary>
        private RepositoryWatcher _scanFolderWatcher;
        /// <summary>
        /// Repeating timer that exists whenever scanning is enabled, whatever the detection method;
        /// null while disabled.
        /// </summary>
        private System.Timers.Timer _pollingTimer;
        private System.Timers.Timer _scanFolderAvailabilityCheckTimer;

        /// <summary>
        /// Starts true to match the EnableRaisingScanEvent(true) call in the constructor; if the
        /// folder is missing, the first availability check about 3 s later sees false, detects the
        /// change and disables scanning.
        /// </summary>
        private bool _scanFolderAvailable = true;
        /// <summary>
        /// Monitor locks are reentrant, so EnableRaisingScanEvent can take this lock while
        /// CheckScanFolderAvailability holds it, and FireScanFolderEvent can take it inside
        /// EnableRaisingScanEvent on the same thread.
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// Interval in milliseconds (15 s) used for the polling timer when the Polling flag is not
        /// set.
        /// </summary>
        private static int TimerIntervalForNotificationOnlyMethod = 15000;
    
        /// <summary>
        /// pollingInterval is in milliseconds and must be positive when Polling is set, because
        /// Timer.Interval rejects zero or negative values.
        /// </summary>
        public ScanFolderEventSource(FolderTarget scanFolder, DetectionMethod defaultDetectionMethod, Regex filter, bool includeSubFolders, int pollingInterval)
        {
            _scanFolder = scanFolder;
            _detectionMethod = defaultDetectionMethod;
            _filter = filter;
            _includeSubFolders = includeSubFolders;
            _pollingInterval = pollingInterval;

            // create for monitoring the scan folder is only if it is supported by the file system
            string parent = Seagull.Repository.Path.GetParentDirectory(_scanFolder.Path);
            if (!string.IsNullOrEmpty(parent))
            {
                string scanFolderName = Seagull.Repository.Path.GetDirectoryName(_scanFolder.Path);
                if (!string.IsNullOrEmpty(scanFolderName))
                {
                    #region Create scan folder watcher

                    // Watching the parent with the folder's own name as the filter and only
                    // DirectoryName changes means that only creation, deletion or renaming of the
                    // scan folder reaches the ScanFolder_* handlers.
                    _scanFolderWatcher = RepositoryWatcher.CreateInstance(parent, _scanFolder.FileSystem.Settings);
                    _scanFolderWatcher.CancelToken = _scanFolder.CancelToken;
                    _scanFolderWatcher.Filter = scanFolderName;
                    _scanFolderWatcher.NotifyFilter = NotifyFilters.DirectoryName;
                    _scanFolderWatcher.Deleted += this.ScanFolder_Deleted;
                    _scanFolderWatcher.Created += this.ScanFolder_Created;
                    _scanFolderWatcher.Renamed += this.ScanFolder_Renamed;
                    _scanFolderWatcher.Error += this.ScanFolderWatcher_Error;
                    _scanFolderWatcher.EnableRaisingEvents = true;

                    #endregion
                }
            }

            // creat the nessasary components for monitoring the scan folder
            EnableRaisingScanEvent(true);

			// add watcher to detect the change of scan folder availability
			_scanFolderAvailabilityCheckTimer = new System.Timers.Timer();
            _scanFolderAvailabilityCheckTimer.Elapsed += CheckScanFolderAvailability;
            // The timer repeats by default, so the check runs about every 3 s until Dispose.
            _scanFolderAvailabilityCheckTimer.Interval = 3000;
            _scanFolderAvailabilityCheckTimer.Start();
            _scanFolderAvailabilityCheckTimer.Enabled = true;
        }

        private void CheckScanFolderAvailability(object sender, System.Timers.ElapsedEventArgs e)
        {
           // TryEnter rather than lock: if another thread holds the lock, for example while a scan
           // handler runs, this tick is skipped instead of queuing behind it.
           if(!System.Threading.Monitor.TryEnter(_lockObj))
              return;
            try
            {
                // Disabling the timer during the check stops it from firing again while a slow
                // Exists call is still running.
                _scanFolderAvailabilityCheckTimer.Enabled = false;
                bool currentAvailable = _scanFolder.Exists();
                // Scanning is toggled only when existence changes: true to false tears the watcher
                // and timer down, false to true rebuilds them.
                if (_scanFolderAvailable != currentAvailable)
                {
                    _scanFolderAvailable = currentAvailable;
                    EnableRaisingScanEvent(currentAvailable);
                }
                _scanFolderAvailabilityCheckTimer.Enabled = true;
            }
            catch
            {
                // The field is read into a local because Dispose may already have set it to null;
                // re-enabling here keeps the checks running after Exists or EnableRaisingScanEvent
                // throws, and the exception itself is swallowed.
                var timer = _scanFolderAvailabilityCheckTimer;
                if (timer != null)
                {
                    timer.Enabled = true;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_lockObj);
            }
        }

        /// <summary>
        /// Schedules one extra scan event after waitForMs, whatever the detection method or folder
        /// availability; each call makes its own one-shot timer, which disposes itself after
        /// firing, and waitForMs must be positive.
        /// </summary>
        public void FireScanEventAfter(double waitForMs)
        {
            Timer timer = new Timer();
            timer.Elapsed += ((object sender, ElapsedEventArgs eventargs) =>
            {
                FireScanFolderEvent();
                timer.Dispose();
            });
            timer.AutoReset = false;
            timer.Interval = waitForMs;
            timer.Enabled = true;
        }

        /// <summary>
        /// Enable or disable watching mechanism to monitor the scan folder.
        /// </summary>
        /// <param name="bEnable">true to enable Scan event firing; otherwise false.</param>
        private void EnableRaisingScanEvent(bool bEnable)
        {
            #region Execution
             lock (_lockObj)
            {
                _log.Trace("EnableRaisingScanEvent: {0}", bEnable);

                // Disabling drops both pieces; the nulled fields let a later enable call rebuild
                // them.
                if (!bEnable)
                {
                    DisposeAndSetNull(ref _triggerEventFileWatcher);
                    DisposeAndSetNull(ref _pollingTimer);
                    return;
                }

                // Each piece is created only when it is missing, so repeated enable calls add
                // nothing; the immediate FireScanFolderEvent lets subscribers pick up files that
                // arrived while no watcher was running.
                if (_detectionMethod.HasFlag(DetectionMethod.Notification) && _triggerEventFileWatcher == null)
                {
                    _triggerEventFileWatcher = RepositoryWatcher.CreateInstance(_scanFolder.Path, _scanFolder.FileSystem.Settings);
                    _triggerEventFileWatcher.IncludeSubdirectories = _includeSubFolders;
                    _triggerEventFileWatcher.Created += FileInScanFolderChanged;
                    _triggerEventFileWatcher.Changed += FileInScanFolderChanged;
                    _triggerEventFileWatcher.Renamed += FileInScanFolderChanged;
                    _triggerEventFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;
                    _triggerEventFileWatcher.EnableRaisingEvents = true;

                    FireScanFolderEvent();
                }

                // The polling timer is created in every enabled state, so in notification-only
                // mode it still raises a scan event every 15 s.
                if (_pollingTimer == null)
                {
                    _pollingTimer = new System.Timers.Timer();
                    _pollingTimer.Elapsed += PollingTimerEvent;
                    if (_detectionMethod.HasFlag(DetectionMethod.Polling))
                    {
                        _pollingTimer.Interval = _pollingInterval;
                    }
                    else
                    {
                        // this scenario that _detectionMethod == DetectionMethod.Notification, 
                        // we are still need setup timer for checking scan folder is accessible (exist) periodically.
                        _pollingTimer.Interval = TimerIntervalForNotificationOnlyMethod;
                    }
                    _pollingTimer.Start();
                    _pollingTimer.Enabled = true;
                }
            }

            #endregion
        }

        private void FileInScanFolderChanged(object sender, RepositoryWatcherEventArgs e)
        {
            #region Execution

            // Only names matching the filter trigger a scan; Created, Changed and Renamed all
            // route here, so subscribers must tolerate repeated events for the same file.
            if (_filter.IsMatch(e.Name))
            {
                _log.Trace("File system changed event fired.");
                FireScanFolderEvent();
            }

            #endregion
        }

        private void PollingTimerEvent(Object source, ElapsedEventArgs e)
        {
            #region Execution

            _log.Trace("Timer event for checking file system change fired.");
            // Fires on every tick without checking for changes; subscribers decide whether
            // anything is new.
            FireScanFolderEvent();

            #endregion 
        }

        /// <summary>
        /// Fires when the scan folder is deleted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanFolder_Deleted(object sender, RepositoryWatcherEventArgs e)
        {
            _log.Trace("Scan folder is deleted.");
            EnableRaisingScanEvent(false);
        }

        /// <summary>
        /// Fires when the scan folder is created after the folder is deleted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanFolder_Created(object sender, RepositoryWatcherEventArgs e)
        {
            _log.Trace("Scan folder is re-created.");
            EnableRaisingScanEvent(true);
        }

        /// <summary>
        /// Fires when the scan folder is renamed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanFolder_Renamed(object sender, RepositoryRenameEventArgs e)
        {
            _log.Trace("Scan folder is renamed.");
            // A rename can move the folder away from the watched name or back to it, so existence
            // is checked rather than assumed.
            EnableRaisingScanEvent(_scanFolder.Exists());
        }

        private void ScanFolderWatcher_Error(object sender, RepositoryWatcherErrorEventArgs e)
        {
            string message = string.Format(Seagull.Integrations.Properties.Resources.Msg_ScanFolderEventSource_WatcherError, _scanFolder.Path, e.Exception.FlattenMessage());
            _log.Trace(message);
            // _scanFolderAvailable is left unchanged, so the availability timer turns scanning
            // back on only after it sees the folder go missing and then return.
            EnableRaisingScanEvent(false);
            // The handler is copied into a local so that an unsubscribe between the null check and
            // the call cannot cause a call on null.
            var handler = this.ScanFolderError;
            if(handler != null)
            {
                handler(this, new ScanFolderErrorEventArgs(message){ IsWarning = e.IsWarning});
            }
        }

        /// <summary>
        /// Fires the scanfolder event.
        /// </summary>
        private void FireScanFolderEvent()
        {
            // This unlocked check avoids taking the lock when nobody is subscribed, and the check
            // is repeated under the lock; handlers run while holding _lockObj and receive null
            // EventArgs, so a long handler delays enabling and disabling and makes availability
            // ticks be skipped.
            if (ScanFolderEventHandler == null)
            {
                return;
            }
            
            #region Execution

            lock (_lockObj)
            {
                if (ScanFolderEventHandler != null)
                {
                    ScanFolderEventHandler(this, null);
                }
            }

            #endregion
        }

        /// <summary>
        /// The field is passed by ref so that the field itself is cleared, which lets the null
        /// checks in EnableRaisingScanEvent rebuild it later.
        /// </summary>
        private void DisposeAndSetNull(ref RepositoryWatcher watcher)
        {
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }
        }

        private void DisposeAndSetNull(ref System.Timers.Timer timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Because each field is set to null after disposal, a second Dispose call finds only nulls
        /// and does nothing.
        /// </summary>
        public void Dispose()
        {
            DisposeAndSetNull(ref _triggerEventFileWatcher);
            DisposeAndSetNull(ref _scanFolderWatcher);
            DisposeAndSetNull(ref _pollingTimer);
            DisposeAndSetNull(ref _scanFolderAvailabilityCheckTimer);
        }

        #endregion
    }
}
