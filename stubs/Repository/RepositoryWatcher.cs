// Stand-in for the Seagull.Repository change watcher (outside code, not available): a FileSystemWatcher on the local disk.
using System;
using System.IO;
using System.Threading;

namespace Seagull.Repository
{
    public class RepositoryWatcherEventArgs : EventArgs
    {
        public RepositoryWatcherEventArgs(FileSystemEventArgs e)
        {
            ChangeType = e.ChangeType;
            FullPath = e.FullPath;
            Name = e.Name;
        }

        public WatcherChangeTypes ChangeType { get; private set; }

        public string FullPath { get; private set; }

        /// <summary>
        /// The name relative to the watched folder.
        /// </summary>
        public string Name { get; private set; }
    }

    public class RepositoryRenameEventArgs : RepositoryWatcherEventArgs
    {
        public RepositoryRenameEventArgs(RenamedEventArgs e) : base(e)
        {
            OldName = e.OldName;
        }

        public string OldName { get; private set; }
    }

    public class RepositoryWatcherErrorEventArgs : EventArgs
    {
        public RepositoryWatcherErrorEventArgs(Exception exception)
        {
            Exception = exception;
            IsWarning = exception is InternalBufferOverflowException;
        }

        public Exception Exception { get; private set; }

        /// <summary>
        /// True when only some changes were lost.
        /// </summary>
        public bool IsWarning { get; private set; }
    }

    public class RepositoryWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        private RepositoryWatcher(string path)
        {
            _watcher = new FileSystemWatcher(path);
            _watcher.Created += (sender, e) => Raise(Created, e);
            _watcher.Changed += (sender, e) => Raise(Changed, e);
            _watcher.Deleted += (sender, e) => Raise(Deleted, e);
            _watcher.Renamed += (sender, e) => Renamed?.Invoke(this, new RepositoryRenameEventArgs(e));
            _watcher.Error += (sender, e) => Error?.Invoke(this, new RepositoryWatcherErrorEventArgs(e.GetException()));
        }

        /// <summary>
        /// Watches an existing folder; throws when it is missing.
        /// </summary>
        public static RepositoryWatcher CreateInstance(string path, RepositorySettings settings)
        {
            return new RepositoryWatcher(path);
        }

        public event EventHandler<RepositoryWatcherEventArgs> Created;
        public event EventHandler<RepositoryWatcherEventArgs> Changed;
        public event EventHandler<RepositoryWatcherEventArgs> Deleted;
        public event EventHandler<RepositoryRenameEventArgs> Renamed;
        public event EventHandler<RepositoryWatcherErrorEventArgs> Error;

        public CancellationToken CancelToken { get; set; }

        public string Filter
        {
            get { return _watcher.Filter; }
            set { _watcher.Filter = value; }
        }

        public NotifyFilters NotifyFilter
        {
            get { return _watcher.NotifyFilter; }
            set { _watcher.NotifyFilter = value; }
        }

        public bool IncludeSubdirectories
        {
            get { return _watcher.IncludeSubdirectories; }
            set { _watcher.IncludeSubdirectories = value; }
        }

        public bool EnableRaisingEvents
        {
            get { return _watcher.EnableRaisingEvents; }
            set { _watcher.EnableRaisingEvents = value; }
        }

        private void Raise(EventHandler<RepositoryWatcherEventArgs> handler, FileSystemEventArgs e)
        {
            handler?.Invoke(this, new RepositoryWatcherEventArgs(e));
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }
    }
}
