using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Seagull.Framework.Threading;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Defines a scheduled event integration.
    /// </summary>
    [Serializable]
    [XmlRoot("ScheduledEventIntegration")]
    public class ScheduledEventIntegration : Integration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduledEventIntegration" /> class.
        /// </summary>
        public ScheduledEventIntegration()
        {
            // XmlSerializer builds objects through this constructor, so any attribute missing from
            // the XML keeps these defaults.
            InitializeProperties_ScheduledEventIntegration();
        }

        /// <summary>
        /// Gets the week of the month for a specified date.
        /// </summary>
        /// <param name="time">The specified date time.</param>
        /// <returns>The week of month for the speciifed date.</returns>
        internal static int GetWeekOfMonth(DateTime time)
        {
            var first = (int)new DateTime(time.Year, time.Month, 1).DayOfWeek;
            // Weeks run Sunday to Saturday, and week 1 is the partial week holding the 1st. For a
            // month starting on a Wednesday (3), the 1st gives ceil(4/7) = 1, Saturday the 4th
            // gives ceil(7/7) = 1, and Sunday the 5th gives ceil(8/7) = 2.
            return (int)Math.Ceiling((first + time.Day) / 7.0);
        }

        /// <summary>
        /// Gets weeks count in a specific month.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <returns>The maximum week count in a month.</returns>
        internal static int WeeksInMonth(int year, int month)
        {
            // The week holding the last day is the number of weeks in the month. A 31-day month
            // starting on a Saturday (6) gives ceil(37/7) = 6, the most any month can have.
            return GetWeekOfMonth(new DateTime(year, month, DateTime.DaysInMonth(year, month)));
        }

        /// <summary>
        /// Gets the next schedule from last run.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <param name="lastRun">The last run.</param>
        /// <param name="beginSchedule">if set to <c>true</c> [begin schedule].</param>
        /// <param name="actionContext">The action context.</param>
        /// <returns>Next schedule based on given date and time.</returns>
        /// <exception cref="InvalidIntegrationActionException">Cannot calculate schedule in next year. Please verify the schedule settings.</exception>
        internal DateTime GetNextSchedule(
            ScheduledEventIntegration properties,
            DateTime lastRun,
            bool beginSchedule,
            ActionContext actionContext)
        {
            switch (properties.ScheduleMethod)
            {
                case ScheduleMethod.Immediately:
                    // OnRun stops after this single run.
                    return DateTime.Now;

                case ScheduleMethod.Daily:
                    return GetNextSchedule_Daily(lastRun, properties.StartTime.TimeOfDay);

                case ScheduleMethod.Monthly:
                    return GetNextSchedule_Monthly(lastRun, properties.MonthsOfYear, properties.DaysOfMonth, properties.StartTime.TimeOfDay, actionContext);

                case ScheduleMethod.MonthlyDayOfWeek:
                    return GetNextSchedule_MonthlyDayOfWeek(lastRun, properties.MonthsOfYear, properties.WeeksOfMonth, properties.DaysOfWeek, properties.StartTime.TimeOfDay, properties.RunOnLastDayOfMonth, actionContext);

                case ScheduleMethod.OneTime:
                    return GetNextSchedule_OneTime(lastRun, properties.StartTime);

                case ScheduleMethod.Weekly:
                    return GetNextSchedule_Weekly(lastRun, properties.DaysOfWeek, properties.StartTime.TimeOfDay, properties.WeeksInterval, beginSchedule);

                default:
                    // An unknown method also fails validation, since OnValidate runs this
                    // calculation.
                    throw new InvalidIntegrationActionException(
                        Resources.Msg_ScheduledEventIntegration_UnknownScheduleMethod);
            }
        }

        /// <summary>
        /// Creates the date time.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <param name="weekOfMonth">The week of month.</param>
        /// <param name="dayOfWeek">The day of week.</param>
        /// <param name="time">The time.</param>
        /// <returns>Null or DateTime</returns>
        internal static DateTime? CreateDateTime(int year, int month, int weekOfMonth, int dayOfWeek, TimeSpan time)
        {
            var firstDayInMonth = new DateTime(year, month, 1, time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
            if (weekOfMonth == 1)
            {
                // The weekday number is compared with (int)DayOfWeek, so it counts Sunday as 0. A
                // negative offset means the wanted day falls before the 1st, so the partial first
                // week has no such day.
                int full = dayOfWeek - (int)firstDayInMonth.DayOfWeek;
                if (full < 0)
                    return null;

                return firstDayInMonth.AddDays(full);
            }

            int firstFull = DaysOfTheWeek.Saturday.ToNumber() - (int)firstDayInMonth.DayOfWeek;
            // For weeks 2 and later, firstFull is the offset from the 1st to the day numbered
            // Saturday.ToNumber(). One more day starts week 2, and then whole weeks and the
            // weekday are added. With Saturday as 6 and a month starting on a Wednesday (3),
            // Monday (1) of week 2 is the 1st plus 3 + 0 + 1 + 1 = 5 days, which is the 6th. A
            // result that spills into the next month means that week has no such day, so null is
            // returned.
            var result = firstDayInMonth.AddDays(firstFull + ((weekOfMonth - 2) * 7) + dayOfWeek + 1);
            if (result.Month == firstDayInMonth.Month)
                return result;

            return null;
        }

        /// <summary>
        /// Check whether the given dates are in the same week
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="check">The check.</param>
        /// <returns>If the a given date and time in the week based on another given date and time.</returns>
        private static bool SameWeek(DateTime value, DateTime check)
        {
            // Weeks run Sunday to Saturday, also across the end of a month.
            return value.Date.AddDays(-(int)value.DayOfWeek) == check.Date.AddDays(-(int)check.DayOfWeek);
        }

        /// <summary>
        /// Gets the one time schedule from last run.
        /// </summary>
        /// <param name="lastRun">The last run.</param>
        /// <param name="startTime">The start time.</param>
        /// <returns>Next schedule based on given date and time.</returns>
        /// <exception cref="InvalidIntegrationActionException">No more schedule. Please verify the schedule method.</exception>
        private static DateTime GetNextSchedule_OneTime(DateTime lastRun, DateTime startTime)
        {
            // Only a start time strictly after lastRun is returned. Once it has run, or when it is
            // already past at validation, this throws.
            if (startTime > lastRun)
                return startTime;

            throw new InvalidIntegrationActionException(
                Resources.Msg_ScheduledEventIntegration_InvalidSchedule_OneTime);
        }

        /// <summary>
        /// Gets the daily schedule from last run.
        /// </summary>
        /// <param name="lastRun">The last run.</param>
        /// <param name="startTime">The start time.</param>
        /// <returns>Next schedule based on given date and time.</returns>
        private DateTime GetNextSchedule_Daily(DateTime lastRun, TimeSpan startTime)
        {
            var result = new DateTime(lastRun.Year, lastRun.Month, lastRun.Day, startTime.Hours, startTime.Minutes, startTime.Seconds, startTime.Milliseconds);
            // The time must be strictly later. After a run, lastRun equals the slot just used, so
            // an equal time moves to the next day instead of running twice.
            if (result > lastRun)
                return result;

            return result.AddDays(1);
        }

        /// <summary>
        /// Gets the monthly schedule from last run.
        /// </summary>
        /// <param name="lastRun">The last run.</param>
        /// <param name="months">The months.</param>
        /// <param name="dayArray">The day array.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="actionContext">The action context.</param>
        /// <returns>DateTime</returns>
        /// <exception cref="InvalidIntegrationActionException">Cannot calculate schedule in next year. Please verify the schedule settings.</exception>
        private DateTime GetNextSchedule_Monthly(
            DateTime lastRun,
            Months months,
            int[] dayArray,
            TimeSpan startTime,
            ActionContext actionContext)
        {
            var monthArray = months.ToNumberList().Where(m => m <= 12).OrderBy(m => m).ToArray();
            // 32 is kept as the last-day marker and anything above it is dropped. OnValidate
            // rejects days outside 1 to 32.
            dayArray = dayArray.Where(d => d <= 32).OrderBy(d => d).ToArray();
            // The search covers lastRun's year from its month on, plus all of the next year, and
            // then throws. A February 29th-only schedule searched from March of a year whose next
            // year is not a leap year finds nothing and fails.
            for (var i = lastRun.Year; i <= lastRun.Year + 1; i++)
            {
                var runningMonthArray = i != lastRun.Year
                    ? monthArray
                    : monthArray.Where(m => m >= lastRun.Month).OrderBy(m => m).ToArray();

                foreach (var m in runningMonthArray)
                {
                    // Earlier days are dropped only in lastRun's own month. A day equal to
                    // lastRun.Day stays, because its start time may still lie ahead.
                    var runningDayArray = i != lastRun.Year || m != lastRun.Month
                        ? dayArray
                        : dayArray.Where(d => d >= lastRun.Day).OrderBy(d => d).ToArray();

                    foreach (var d in runningDayArray)
                    {
                        // Day 32 stands for the last day of the month, whatever its length. It
                        // passes the day filter in every month.
                        if (d == 32)
                        {
                            var runningDate = new DateTime(
                                i,
                                m,
                                DateTime.DaysInMonth(i, m),
                                startTime.Hours,
                                startTime.Minutes,
                                startTime.Seconds,
                                startTime.Milliseconds);

                            if (runningDate > lastRun)
                                return runningDate;

                            continue;
                        }

                        // A day that does not exist in this month, such as the 31st of April,
                        // makes the DateTime constructor throw. That day is skipped. For 29, 30
                        // and 31 a warning is written when there is a context, and it can repeat
                        // on every calculation that crosses that month.
                        try
                        {
                            var runningDate = new DateTime(
                                i,
                                m,
                                d,
                                startTime.Hours,
                                startTime.Minutes,
                                startTime.Seconds,
                                startTime.Milliseconds);

                            // Strictly later, for the same reason as the daily case: lastRun is
                            // the slot that just ran.
                            if (runningDate > lastRun)
                                return runningDate;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            if (actionContext != null)
                            {
                                var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m);
                                if (d == 31)
                                {
                                    this.WriteMessage(
                                        actionContext,
                                        ActionMessageLevel.Warning,
                                        Resources.Msg_ScheduledEventIntegration_SkipSchedule_31st,
                                        new object[] { monthName });
                                }
                                else if (d == 30)
                                {
                                    this.WriteMessage(
                                        actionContext,
                                        ActionMessageLevel.Warning,
                                        Resources.Msg_ScheduledEventIntegration_SkipSchedule_30th,
                                        new object[] { monthName });
                                }
                                else if (d == 29)
                                {
                                    this.WriteMessage(
                                        actionContext,
                                        ActionMessageLevel.Warning,
                                        Resources.Msg_ScheduledEventIntegration_SkipSchedule_29th,
                                        new object[] { monthName });
                                }
                            }
                        }
                    }
                }
            }

            throw new InvalidIntegrationActionException(
                Resources.Msg_ScheduledEventIntegration_InvalidSchedule_OccurInNextYear);
        }

        /// <summary>
        /// Gets the monthly day of week schedule from last run.
        /// </summary>
        /// <param name="lastRun">The last run.</param>
        /// <param name="months">The months.</param>
        /// <param name="weeksOfTheMonth">The weeks of the month.</param>
        /// <param name="daysOfTheWeek">The days of the week.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="runOnLastDayOfMonth">if set to <c>true</c> [run on last day of month].</param>
        /// <param name="actionContext">The action context.</param>
        /// <returns>DateTime.</returns>
        /// <exception cref="InvalidIntegrationActionException">Cannot calculate schedule in next year. Please verify the schedule settings.</exception>
        private DateTime GetNextSchedule_MonthlyDayOfWeek(
            DateTime lastRun,
            Months months,
            WeeksOfTheMonth weeksOfTheMonth,
            DaysOfTheWeek daysOfTheWeek,
            TimeSpan startTime,
            bool runOnLastDayOfMonth,
            ActionContext actionContext)
        {
            var monthArray = months.ToNumberList()
                .Where(m => m <= 12)
                .OrderBy(m => m)
                .ToArray();

            var dayArray = daysOfTheWeek.ToNumberList()
                .OrderBy(d => d)
                .ToArray();

            var lastRunWeek = GetWeekOfMonth(lastRun);
            for (var i = lastRun.Year; i < lastRun.Year + 2; i++)
            {
                var runningMonthArray = i != lastRun.Year
                    ? monthArray
                    : monthArray.Where(m => m >= lastRun.Month).OrderBy(m => m).ToArray();

                foreach (var m in runningMonthArray)
                {
                    var weekArray = weeksOfTheMonth.ToNumberList(WeeksInMonth(i, m)).OrderBy(w => w).ToArray();

                    // Only in lastRun's month are weeks before lastRun's week dropped.
                    var runningWeekArray = i != lastRun.Year || m != lastRun.Month
                        ? weekArray
                        : weekArray.Where(w => w >= lastRunWeek).OrderBy(w => w).ToArray();

                    foreach (var w in runningWeekArray)
                    {
                        // A month with fewer weeks than the chosen week is skipped, with a warning
                        // when there is a context.
                        if (w > WeeksInMonth(i, m))
                        {
                            if (actionContext != null)
                            {
                                var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m);
                                this.WriteMessage(
                                    actionContext,
                                    ActionMessageLevel.Warning,
                                    Resources.Msg_ScheduledEventIntegration_SkipSchedule_WeeksOfTheMonth,
                                    new object[] { w, monthName });
                            }
                        }
                        else
                        {
                            // Only in lastRun's own week are weekdays before lastRun's weekday
                            // dropped; its own weekday stays because the time may still lie ahead.
                            var runningDayArray = i != lastRun.Year || m != lastRun.Month || w != lastRunWeek
                                ? dayArray
                                : dayArray.Where(d => d >= (int)lastRun.DayOfWeek).OrderBy(d => d).ToArray();

                            // The last week can end before a chosen weekday. With Last, that weekday is
                            // then taken from the week before, which comes earlier, so it is tried first.
                            var lastWeek = w == WeeksInMonth(i, m) && weeksOfTheMonth.HasFlag(WeeksOfTheMonth.Last);
                            foreach (var d in runningDayArray.OrderBy(d => lastWeek && !CreateDateTime(i, m, w, d, startTime).HasValue ? 0 : 1))
                            {
                                var runningDate = CreateDateTime(i, m, w, d, startTime);
                                if (!runningDate.HasValue && lastWeek)
                                    runningDate = CreateDateTime(i, m, w - 1, d, startTime);

                                // This week has no such weekday inside the month, so the weekday
                                // is skipped.
                                if (!runningDate.HasValue)
                                {
                                    if (actionContext != null)
                                    {
                                        var dayName = CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(((DaysOfTheWeek)(1 << d)).ToDayOfWeek());
                                        var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m);
                                        this.WriteMessage(
                                            actionContext,
                                            ActionMessageLevel.Warning,
                                            Resources.Msg_ScheduledEventIntegration_SkipSchedule_WeeksOfTheMonth_WeekDay,
                                            new object[] { w, dayName, monthName });
                                    }

                                    continue;
                                }

                                if (runningDate.Value > lastRun)
                                    return runningDate.Value;
                            }
                        }
                    }

                    // The last day is tried only after the week candidates fail. Any of those
                    // candidates lies on or before the last day, so the earliest date still wins.
                    if (runOnLastDayOfMonth)
                    {
                        var runningDate = new DateTime(
                            i,
                            m,
                            DateTime.DaysInMonth(i, m),
                            startTime.Hours,
                            startTime.Minutes,
                            startTime.Seconds,
                            startTime.Milliseconds);

                        if (runningDate > lastRun)
                            return runningDate;
                    }
                }
            }

            throw new InvalidIntegrationActionException(
                Resources.Msg_ScheduledEventIntegration_InvalidSchedule_OccurInNextYear);
        }

        /// <summary>
        /// Gets the weekly schedule from last run.
        /// </summary>
        /// <param name="lastRun">The last run.</param>
        /// <param name="daysOfTheWeek">The days of the week.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="weeksInterval">The weeks interval.</param>
        /// <param name="beginSchedule">if set to <c>true</c> [begin schedule].</param>
        /// <returns>Next schedule based on given date and time.</returns>
        /// <exception cref="InvalidIntegrationActionException">Cannot calculates schedule in next year. Please verify the given schedule settings.</exception>
        private DateTime GetNextSchedule_Weekly(
            DateTime lastRun,
            DaysOfTheWeek daysOfTheWeek,
            TimeSpan startTime,
            int weeksInterval,
            bool beginSchedule)
        {
            var dateArray = new List<DateTime>();
            dateArray.Add(lastRun);
            // This covers lastRun's month plus the twelve after it. Only the year and month of
            // each entry are used, so AddMonths clamping the day (31 January to 28 February) does
            // no harm.
            for (var i = 1; i < 13; i++)
                dateArray.Add(lastRun.AddMonths(i));

            foreach (var d in dateArray)
            {
                for (var w = WeeksOfTheMonth.First.ToNumber(); w <= WeeksOfTheMonth.Sixth.ToNumber(); w++)
                {
                    foreach (var dayOfWeek in daysOfTheWeek.ToNumberList())
                    {
                        var runningDate = CreateDateTime(d.Year, d.Month, w, dayOfWeek, startTime);
                        if (runningDate.HasValue && runningDate.Value > lastRun)
                        {
                            // beginSchedule is true only on the first calculation, so the first
                            // run is never pushed back by the interval. Another chosen day inside
                            // lastRun's own week also runs without the interval.
                            if (beginSchedule || SameWeek(lastRun, runningDate.Value))
                                return runningDate.Value;

                            // A candidate outside lastRun's week only appears after a run, so the
                            // interval is applied here. With WeeksInterval 2 and Mondays chosen, a
                            // run on a Monday finds the next Monday and moves it 7 days further,
                            // to two weeks later. A value of 1 adds nothing.
                            return runningDate.Value.AddDays(7 * (weeksInterval - 1));
                        }
                    }
                }
            }

            throw new InvalidIntegrationActionException(
                Resources.Msg_ScheduledEventIntegration_InvalidSchedule_OccurInNextYear);
        }

        /// <summary>
        /// Executes the integration actions.
        /// </summary>
        /// <param name="actionContext">The action context.</param>
        /// <param name="properties">The properties.</param>
        private void ExecuteActions(ActionContext actionContext, ScheduledEventIntegration properties)
        {
            // Repeating needs both a positive duration and a positive interval. With the default
            // zero values, the actions run once per slot.
            bool repeat = GetRemainingDuration(properties.RepeatDuration, TimeSpan.Zero) > 0 &&
                properties.RepeatEvery > TimeSpan.Zero;

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            do
            {
                // In these custom formats, "/" and ":" are replaced by the current culture's
                // separators.
                actionContext.Variables["EventDate"] = DateTime.Now.ToString("M/d/yyyy");
                actionContext.Variables["EventTime"] = DateTime.Now.ToString("H:mm:ss");

                // The running time of every events of the each loop.
                int remainingDuration = -1;
                if (properties.StopActionsAtDurationEnd)
                {
                    if (repeat)
                    {
                        // The remaining time is handed to CancellableAction.Run only when actions
                        // must stop at the window's end; otherwise -1 is passed. Once the window
                        // is used up, nothing more runs and no trigger is counted.
                        remainingDuration = GetRemainingDuration(properties.RepeatDuration, stopwatch.Elapsed);
                        if (remainingDuration <= 0)
                            return;
                    }
                }

                bool runSuccessfully = false;
                try
                {
                    CancellableAction.Run(() => RunActions(actionContext), () => this.Actions.Cancel(), this.CancelToken, remainingDuration, -1);
                    runSuccessfully = this.Actions.RunSuccessfully;
                    this.ThrowIfCanceled();
                }
                catch (TimeoutException)
                {
                    runSuccessfully = false;
                    WriteMessage(actionContext, ActionMessageLevel.Warning, string.Format(Resources.Msg_ScheduledEventIntegration_StopRunningActions, this.Name));
                    break;
                }
                catch
                {
                    runSuccessfully = false;
                    throw;
                }
                finally
                {
                    // Every attempt is counted, including failures, cancellation and timeouts.
                    this.IncreaseTriggerCount(runSuccessfully);
                }

                if (!this.KeepRunning)
                    break;

                if (!repeat)
                    return;

                // If the next repetition would start after the window ends, stop now rather than
                // wait for it.
                if (properties.RepeatEvery.TotalMilliseconds > GetRemainingDuration(properties.RepeatDuration, stopwatch.Elapsed))
                    return;

                // The wait returns early when cancelled, and the check after it ends the loop.
                this.CancelToken.WaitHandle.WaitOne(properties.RepeatEvery);
                this.ThrowIfCanceled();
            }
            while (GetRemainingDuration(properties.RepeatDuration, stopwatch.Elapsed) > 0);
        }

        /// <summary>
        /// Gets the remaining duration.
        /// </summary>
        /// <param name="duration">The duration.</param>
        /// <param name="elapsed">The elapsed.</param>
        /// <returns>
        /// Elapsed time
        /// </returns>
        private int GetRemainingDuration(TimeSpan duration, TimeSpan elapsed)
        {
            // TimeSpan.MaxValue means no end. RepeatDurationMilliseconds maps any negative value
            // to it.
            if (duration == TimeSpan.MaxValue)
                return int.MaxValue;

            try
            {
                // Convert.ToInt32 rounds to the nearest whole number and throws outside the int
                // range, which is treated as int.MaxValue. A 30-day duration (2,592,000,000 ms)
                // reads as int.MaxValue until about 5.1 days have passed, then as its true
                // remainder.
                return Convert.ToInt32(duration.TotalMilliseconds - elapsed.TotalMilliseconds);
            }
            catch (OverflowException)
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Performs extra custom property validation in a derived class.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            foreach (int d in DaysOfMonth)
            {
                // Validate DaysOfMonths
                if ((d < 1) || (d > 32))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_ScheduledEventIntegration_InvalidDaysOfMonth, DisplayName, d.ToString());
                }
            }

            // The following code is used to verify whether a specific combination is valid
            // Validate the schedule by simple running it
            try
            {
                // Validation runs the real calculation from now without a context, so the search
                // writes no warnings. Any failure, such as a one-time start in the past or an
                // empty day list, is reported as an invalid schedule.
                GetNextSchedule(this, DateTime.Now, true, null);
            }
            catch (InvalidIntegrationActionException ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_ScheduledEventIntegration_InvalidSchedule, DisplayName, ex.Message);
            }

            if (RepeatEvery.TotalMilliseconds > 0)
            {
                var repeatActionsDuration = GetRemainingDuration(RepeatDuration, TimeSpan.Zero);
                // The window must be strictly longer than one interval. An unlimited duration
                // reads as int.MaxValue ms here.
                if (repeatActionsDuration <= RepeatEvery.TotalMilliseconds)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_ScheduledEventIntegration_InvalidRepeatDuration, DisplayName);
                }
            }

            // Validate whether Feb. thirtieth and thirty-first exists
            if (ScheduleMethod == ScheduleMethod.Monthly)
            {
                // Day 29 exists in February only in leap years, so this only warns rather than
                // fails.
                if (DaysOfMonth.Contains(29) && MonthsOfYear.HasFlag(Months.February))
                    WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_ScheduledEventIntegration_NonLeapYearWarning);

                if (DaysOfMonth.Any(d => ((d == 30) || (d == 31))) && MonthsOfYear.HasFlag(Months.February))
                    WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_ScheduledEventIntegration_DaysOfMonthWarning_February);

                if (DaysOfMonth.Contains(31))
                {
                    var nonThirtyFirstMonthArray = MonthsOfYear.ToNumberList()
                        .Where(m => m != 2 && DateTime.DaysInMonth(DateTime.Now.Year, m) < 31).ToArray();

                    if (nonThirtyFirstMonthArray.Length > 0)
                        WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_ScheduledEventIntegration_DaysOfMonthWarning_31st);
                }
            }
        }

        /// <summary>
        /// Executes an action.
        /// </summary>
        /// <param name="actionContext">The DBSL kernel object through which the action can access the environment.</param>
        /// <param name="actionProperties">The action properties.</param>
        /// <returns>An <see cref="ActionContext" /> object.</returns>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            Integrations.ScheduledEventIntegration properties = actionProperties as ScheduledEventIntegration;
            DateTime lastRun = DateTime.Now;
            bool beginSchedule = true;
            while (this.KeepRunning)
            {
                this.ThrowIfCanceled();
                DateTime nextSchedule = GetNextSchedule(properties, lastRun, beginSchedule, actionContext);

                // Waitting for next schedule
                beginSchedule = false;
                TimeSpan diff = TimeSpan.Zero;
                TimeSpan waitingTime = TimeSpan.Zero;
                TimeSpan waitingCheck = TimeSpan.FromMinutes(1);
                do
                {
                    diff = nextSchedule.Subtract(DateTime.Now);
                    // A slot more than a minute in the past is reported once. It then runs at
                    // once, because diff is not positive and the loop breaks.
                    if (diff < TimeSpan.FromMinutes(-1))
                    {
                        WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_ScheduledEventIntegration_ScheduleExpired, nextSchedule.ToString("F"));
                    }

                    // Waiting in slices of at most one minute recomputes the remaining time from
                    // the clock on each pass, so a clock change is noticed within a minute. A
                    // signalled cancel handle ends the wait early.
                    waitingTime = diff < waitingCheck ? diff : waitingCheck;
                    if (diff <= TimeSpan.Zero)
                        break;

                    if (this.CancelToken.WaitHandle.WaitOne(waitingTime))
                        break;
                }
                while (true);

                ThrowIfCanceled();
                ExecuteActions(actionContext.Clone(), properties);
                // The next slot is worked out from the planned time, not from when the actions
                // ended. If the actions outlast later slots, the next slot is already past, so the
                // expired warning is written and it runs at once.
                lastRun = nextSchedule;
                // These methods yield a single slot. Without this break, Immediately would run
                // again at once and OneTime would throw on the next calculation.
                if (properties.ScheduleMethod == ScheduleMethod.OneTime || properties.ScheduleMethod == ScheduleMethod.Immediately)
                    break;
            }

            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Initializes properties of "Scheduled Event Integration" with default values.
        /// </summary>
        public void InitializeProperties_ScheduledEventIntegration()
        {
            this.ScheduleMethod = ScheduleMethod.Daily;
            this.MonthsOfYear = Months.AllMonths;
            // With an empty day list, a Monthly schedule left at the defaults finds no date and
            // fails validation.
            this.DaysOfMonth = new int[0];
            this.DaysOfWeek = Integrations.DaysOfTheWeek.Sunday;
            this.WeeksOfMonth = Integrations.WeeksOfTheMonth.First;
            this.RunOnLastDayOfMonth = false;
            // Midnight today, so a Daily schedule left at the defaults runs at 00:00.
            this.StartTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
            this.WeeksInterval = 1;
            this.StopActionsAtDurationEnd = false;
            RepeatEvery = new TimeSpan();
            RepeatDuration = new TimeSpan();
            Name = Resources.DefaultValue_ScheduledEventIntegration_Name;
            TypeName = MakeIntegrationTypeName(Name);
        }

        /// <summary>
        /// Gets or sets the schedule method.
        /// </summary>
        /// <value>The schedule method.</value>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(ScheduleMethod.Daily)]
        public ScheduleMethod ScheduleMethod
        {
            get; set;
        }

        /// <summary>
        /// This flag indicates which months will be used for monthly integration.
        /// </summary>
        /// <value>The months of year.</value>
        [System.ComponentModel.DefaultValue(Months.AllMonths)]
        [XmlAttribute]
        public Months MonthsOfYear
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the days of month.
        /// </summary>
        /// <value>The days of month.</value>
        [XmlArray]
        public int[] DaysOfMonth
        {
            get; set;
        }

        /// <summary>
        /// The property is used in day type of weekly integration and monthly of day type integration. This flag indicates which day will be used for integration.
        /// </summary>
        /// <value>The name of the days of week.</value>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(DaysOfTheWeek.Sunday)]
        public DaysOfTheWeek DaysOfWeek
        {
            get; set;
        }

        /// <summary>
        /// This property is used in monthly of day type integration only. This flag indicates which week will be used for monthly integration.
        /// </summary>
        /// <value>The weeks of month.</value>
        [System.ComponentModel.DefaultValue(WeeksOfTheMonth.First)]
        [XmlAttribute]
        public WeeksOfTheMonth WeeksOfMonth
        {
            get; set;
        }

        /// <summary>
        /// This flag indicates whether need run the months' last day of monthly of week day integration.
        /// </summary>
        /// <value>The run on last day of month.</value>
        [System.ComponentModel.DefaultValue(false)]
        [XmlAttribute]
        public bool RunOnLastDayOfMonth
        {
            get; set;
        }

        /// <summary>
        /// The time to start scheduled integration.
        /// </summary>
        /// <value>The start time.</value>
        [XmlAttribute]
        public DateTime StartTime
        {
            get; set;
        }

        /// <summary>
        /// The property of weekly integration. This flag indicates how many weeks later will be used for integration.
        /// </summary>
        /// <value>The weeks interval.</value>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(1)]
        public int WeeksInterval
        {
            get; set;
        }

        /// <summary>
        /// The property provides the repeated interval in <see cref="TimeSpan" /> format.
        /// </summary>
        /// <value>The repeat every.</value>
        [XmlIgnore]
        public TimeSpan RepeatEvery
        {
            get; set;
        }

        /// <summary>
        /// The property provides the repeated interval in milliseconds.
        /// </summary>
        /// <value>The repeat every milliseconds.</value>
        [XmlAttribute]
        public double RepeatEveryMilliseconds
        {
            get
            {
                return (RepeatEvery.TotalMilliseconds);
            }

            set
            {
                // RepeatEvery is stored through this millisecond form, since the TimeSpan property
                // is excluded from XML.
                RepeatEvery = TimeSpan.FromMilliseconds(value);
            }
        }

        /// <summary>
        /// The property provides the repeating duration in <see cref="TimeSpan" /> format.
        /// </summary>
        /// <value>The repeat duration.</value>
        [XmlIgnore]
        public TimeSpan RepeatDuration
        {
            get; set;
        }

        /// <summary>
        /// The property provides the repeated duration in milliseconds.
        /// </summary>
        /// <value>The repeat duration milliseconds.</value>
        [XmlAttribute]
        public double RepeatDurationMilliseconds
        {
            get
            {
                if (RepeatDuration == TimeSpan.MaxValue)
                    return (-1);

                return (RepeatDuration.TotalMilliseconds);
            }

            set
            {
                if (value < 0)
                    RepeatDuration = TimeSpan.MaxValue;
                else
                    RepeatDuration = TimeSpan.FromMilliseconds(value);
            }
        }

        /// <summary>
        /// If this flag is true, repeat duration wraps all the integration action commands. Hence, once the duration expires local integration stops. If this flag is false, repeat duration is checked before executing each action, so the check is only performed at the beginning of each action.
        /// </summary>
        /// <value>The stop actions at duration end.</value>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool StopActionsAtDurationEnd
        {
            get; set;
        }
    }
}
