using System;
using System.Threading.Tasks;

namespace Seagull.Integrations
{
    /// <summary>
    /// Marks exceptions of faulted tasks that no one observed as observed.
    /// </summary>
    public sealed class TaskSchedulerUnobservedTaskExceptionHandler
    {
        /// <summary>
        /// One-time setup. The handler gets called when the "Garbage Collector" finds Tasks that are marked faulted but no one handled the exception.
        /// </summary>
        private TaskSchedulerUnobservedTaskExceptionHandler()
        {
            // Marking every unobserved fault as observed keeps .NET 4.0 from ending the process
            // when such a task is finalized. The exceptions are discarded.
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>((sender, e) =>
            {
                e.SetObserved();
            });
        }

        public static TaskSchedulerUnobservedTaskExceptionHandler Instance { get { return _instance; } }
        /// <summary>
        /// The handler is attached once, when this static field is initialized, no later than the
        /// first read of Instance.
        /// </summary>
        private static readonly TaskSchedulerUnobservedTaskExceptionHandler _instance = new TaskSchedulerUnobservedTaskExceptionHandler();
    }
}
