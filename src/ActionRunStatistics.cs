using System;

namespace Seagull.Integrations
{
    public class ActionRunStatistics
    {
        #region Properties

        /// <summary>
        /// Gets or sets the start date and time for the action.
        /// </summary>
        public DateTime? StartDateTime { get; set; }

        /// <summary>
        /// Gets or sets the start date and time based on UTC for the action.
        /// </summary>
        public DateTime? StartDateTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the stop date and time for the action.
        /// </summary>
        public DateTime? StopDateTime { get; set; }

        /// <summary>
        /// Gets or sets the stop date and time based on UTC for the action.
        /// </summary>
        public DateTime? StopDateTimeUtc { get; set; }


        /// <summary>
        /// Gets or sets the initialized start date and time for the action.
        /// </summary>
        public DateTime InitializedStartDateTime { get; set; }

        /// <summary>
        /// Gets or sets the initialized start date and time based on UTC for the action.
        /// </summary>
        public DateTime InitializedStartDateTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets duration, in milliseconds, for the action to run.
        /// </summary>
        public long RunTimeMilliseconds { get; set; }

        
        /// <summary>
        /// Gets or sets duration, in milliseconds, for the action to wait if in queue for the action to run.
        /// </summary>
        public long WaitToRunMilliseconds { get; set; }
        
        #endregion

        /// <summary>
        /// Initializes a new instance of the ActionRunStatistics class.
        /// </summary>
        public ActionRunStatistics()
        {
        }
    }
}
