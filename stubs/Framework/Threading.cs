// Stand-in for the framework's threading helpers (Seagull.Framework.Threading).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Seagull.Framework.Threading
{
    public static class CancellableAction
    {
        /// <summary>
        /// Runs the work on another thread and waits for it. On timeout the cancel action is
        /// called and TimeoutException is thrown; when the token is cancelled the cancel action
        /// is called and OperationCanceledException is thrown. An exception of the work is thrown
        /// as it is. After a cancel, the work is given waitAfterCancel milliseconds to end
        /// (none when negative).
        /// </summary>
        public static void Run(Action action, Action cancelAction = null, CancellationToken cancelToken = default(CancellationToken), int timeout = -1, int waitAfterCancel = -1)
        {
            cancelToken.ThrowIfCancellationRequested();
            var task = Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            bool completed;
            try
            {
                completed = task.Wait(timeout, cancelToken);
            }
            catch (OperationCanceledException)
            {
                Cancel(task, cancelAction, waitAfterCancel);
                throw;
            }
            catch (AggregateException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            if (!completed)
            {
                Cancel(task, cancelAction, waitAfterCancel);
                throw new TimeoutException();
            }
        }

        private static void Cancel(Task task, Action cancelAction, int waitAfterCancel)
        {
            // The work's own fault after a cancel is observed here and not reported again.
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            if (cancelAction != null)
                cancelAction();
            if (waitAfterCancel >= 0)
            {
                try { task.Wait(waitAfterCancel); }
                catch (AggregateException) { }
            }
        }
    }

    public static class ReaderWriterLockSlimExtensions
    {
        public static IDisposable ObtainWriteLock(this ReaderWriterLockSlim readerWriterLock)
        {
            readerWriterLock.EnterWriteLock();
            return new Releaser(readerWriterLock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                var release = Interlocked.Exchange(ref _release, null);
                if (release != null)
                    release();
            }
        }
    }
}
