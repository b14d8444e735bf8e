using System;
using System.Diagnostics;
using Seagull.Framework;

namespace Seagull.Integrations
{
    /// <summary>
    /// Used to track the run time information of an action.  Two stopwatch's are used internally to track the time
    /// that an action spends waiting to run as well as the actual time the action spends running.
    /// </summary>
    public class ActionRunStopWatch
    {
        private Stopwatch _runTimeStopWatch = new Stopwatch();
        private Stopwatch _waitToRunStopWatch = new Stopwatch();
        private DateTime _initializedStartDateTime;
        private DateTime _initializedStartDateTimeUtc;
        private DateTime? _startDateTime;
        private DateTime? _startDateTimeUtc;
        private DateTime? _stopDateTime;
        private DateTime? _stopDateTimeUtc;
        /// <summary>
        /// Every field is read and written under this lock, so RunTimeStatistics returns a
        /// consistent snapshot.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Constructs an <see cref="ActionRunStopWatch"/> and initalizes
        /// the internal stop watch.
        /// </summary>
        public ActionRunStopWatch()
        {
            // Initialize restarts the wait watch, and the next two lines stop and zero it. A new
            // instance therefore reports 0 wait time until Initialize is called again.
            this.Initialize();
            _waitToRunStopWatch.Stop();
            _waitToRunStopWatch.Reset();
        }

        /// <summary>
        /// Gets <see cref="ActionRunStatistics"/> contianing the run time information.
        /// </summary>
        public ActionRunStatistics RunTimeStatistics
        {
            get
            {
                // The start and stop times stay null until Start or Stop is called after the last
                // Initialize.
                ActionRunStatistics runStats;
                lock (_lock)
                {
                    runStats = new ActionRunStatistics()
                        {
                            RunTimeMilliseconds = _runTimeStopWatch.ElapsedMilliseconds,
                            WaitToRunMilliseconds = _waitToRunStopWatch.ElapsedMilliseconds,
                            StartDateTime = _startDateTime,
                            StartDateTimeUtc = _startDateTimeUtc,
                            StopDateTime = _stopDateTime,
                            StopDateTimeUtc = _stopDateTimeUtc,
                            InitializedStartDateTime = _initializedStartDateTime,
                            InitializedStartDateTimeUtc = _initializedStartDateTimeUtc
                        };
                }
                return runStats;
            }
        }

        /// <summary>
        /// Initializes the <see cref="ActionRunStopWatch"/>
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                _runTimeStopWatch.Reset();
                // Wait-to-run time counts from initialization until Start.
                _waitToRunStopWatch.Restart();
                _startDateTime = null;
                _startDateTimeUtc = null;
                _stopDateTime = null;
                _stopDateTimeUtc = null;
                _initializedStartDateTime = DateTime.Now;
                _initializedStartDateTimeUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Start counting the run time.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                _waitToRunStopWatch.Stop();
                // Restart discards the run time of any earlier Start, so run time is never
                // accumulated across starts.
                _runTimeStopWatch.Restart();
                // The UTC and local values are read separately, so they can differ by a few ticks.
                _startDateTimeUtc = DateTime.UtcNow;
                _startDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Stop counting the run time.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                // Calling Stop without Start leaves the run time at 0 but still sets the stop
                // times.
                _runTimeStopWatch.Stop();
                _stopDateTimeUtc = DateTime.UtcNow;
                _stopDateTime = DateTime.Now;
            }
        }
    }
}
