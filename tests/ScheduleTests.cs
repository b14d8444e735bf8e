/*
 * Tests the schedule arithmetic and the trigger runs of ScheduledEventIntegration by calling its
 * private methods through reflection, and runs deployment actions and deployment schedules against
 * a local service instance. ScheduleProbeAction appends one '|'-separated line per run to a static
 * queue, which the constructor empties so each test reads only its own entries. Next returns the
 * next run after a given last run, and At builds 9:00 times in one fixed year so runs can be
 * compared exactly. Deployment tests register instance folders under
 * IntegrationService.StoreFolder, which Dispose deletes afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Seagull.Services.Integration.Management;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>Records what it saw in the context; waits SleepMs or until cancelled.</summary>
    [XmlRoot("ScheduleProbeAction")]
    public class ScheduleProbeAction : IntegrationAction
    {
        /// <summary>
        /// The queue is static so tests can read it after the action instance is gone, and
        /// concurrent because actions may run on other threads.
        /// </summary>
        public static readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();

        [XmlAttribute]
        public int SleepMs { get; set; }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            var v = actionContext.Variables;
            // Four fields: EventDate, EventTime, DeploymentTimeStamp, and the deployed file's
            // name, which is empty when DeployedIntegrationFile is not an IntegrationFile. Tests
            // split on '|' and read them by index.
            Seen.Enqueue(v["EventDate"] + "|" + v["EventTime"] + "|" + v["DeploymentTimeStamp"] + "|" + (v["DeployedIntegrationFile"] as Seagull.Services.Integration.Management.IntegrationFile)?.Name);
            // WaitOne returns true only if cancellation comes before SleepMs elapses. With SleepMs
            // 0 it returns at once.
            if (CancelToken.WaitHandle.WaitOne(SleepMs))
                Seen.Enqueue("cancelled");
            return base.OnRun(actionContext, actionCopy);
        }
    }

    public class ScheduleTests : IDisposable
    {
        private readonly List<string> _instances = new List<string>();

        public ScheduleTests()
        {
            string s;
            while (ScheduleProbeAction.Seen.TryDequeue(out s)) { }
        }

        public void Dispose()
        {
            // A test may fail before its folder is made, which is why each folder is checked
            // before it is deleted.
            foreach (var folder in _instances)
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static object Call(Type type, object target, string method, params object[] args)
        {
            try { return type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static DateTime Next(ScheduledEventIntegration s, DateTime lastRun, bool begin = false)
        {
            // Passes the integration, the last run, whether this is the first computation, and
            // null as the final argument.
            return (DateTime)Call(typeof(ScheduledEventIntegration), s, "GetNextSchedule", s, lastRun, begin, null);
        }

        /// <summary>
        /// The times are 9:00 because results keep StartTime's time of day, even when the last run
        /// passed in is a midnight.
        /// </summary>
        private static DateTime At(int month, int day) { return new DateTime(2025, month, day, 9, 0, 0); }

        [Fact]
        public void NextSchedule_WeeklyEveryTwoWeeks_KeepsTheWeekAcrossAMonthEnd()
        {
            var s = new ScheduledEventIntegration { ScheduleMethod = ScheduleMethod.Weekly, WeeksInterval = 2, StartTime = At(1, 1), DaysOfWeek = DaysOfTheWeek.Monday | DaysOfTheWeek.Thursday };
            // Only the first call uses begin: true; each later call passes the run before it.
            var runs = new List<DateTime> { Next(s, new DateTime(2025, 9, 28), true) };
            for (int i = 0; i < 3; i++)
                runs.Add(Next(s, runs[i]));
            // Monday 29 September and Thursday 2 October share a week; the next pair is two weeks on.
            Assert.Equal(new[] { At(9, 29), At(10, 2), At(10, 13), At(10, 16) }, runs);
        }

        [Fact]
        public void NextSchedule_Monthly_SkipsA31stThatIsMissingAndFindsTheLastDay()
        {
            var s = new ScheduledEventIntegration { ScheduleMethod = ScheduleMethod.Monthly, StartTime = At(1, 1), DaysOfMonth = new[] { 31 } };
            // A 31 from a 30-day month skips ahead to the next month that has a 31st.
            Assert.Equal(At(5, 31), Next(s, At(4, 10)));
            s.DaysOfMonth = new[] { 32 };
            // As the asserts show, 32 gives the month's last day: the 30th from day 10 of a 30-day
            // month, and then the 31st of the month after.
            Assert.Equal(At(4, 30), Next(s, At(4, 10)));
            Assert.Equal(At(5, 31), Next(s, At(4, 30)));
        }

        [Fact]
        public void NextSchedule_MonthlyDayOfWeek_SecondTuesdayAndLastFriday()
        {
            var s = new ScheduledEventIntegration { ScheduleMethod = ScheduleMethod.MonthlyDayOfWeek, StartTime = At(1, 1), WeeksOfMonth = WeeksOfTheMonth.Second, DaysOfWeek = DaysOfTheWeek.Tuesday };
            // Starting from the 1st, the second Tuesday falls on the 8th.
            Assert.Equal(At(7, 8), Next(s, new DateTime(2025, 7, 1)));
            // July and August 2025 end in a week that has no Friday.
            s.WeeksOfMonth = WeeksOfTheMonth.Last;
            s.DaysOfWeek = DaysOfTheWeek.Friday;
            Assert.Equal(At(7, 25), Next(s, new DateTime(2025, 7, 1)));
            Assert.Equal(At(8, 29), Next(s, At(7, 25)));
            // With Monday and Friday selected, each weekday gets its own last occurrence, so the
            // last Friday on the 25th comes before the last Monday on the 28th.
            s.DaysOfWeek = DaysOfTheWeek.Monday | DaysOfTheWeek.Friday;
            Assert.Equal(At(7, 25), Next(s, At(7, 20)));
            Assert.Equal(At(7, 28), Next(s, At(7, 25)));
        }

        [Fact]
        public void NextSchedule_RepeatWindowAndOneTimeInThePast()
        {
            var s = new ScheduledEventIntegration { RepeatEvery = TimeSpan.FromMinutes(10), RepeatDuration = TimeSpan.FromHours(1) };
            // The result is in milliseconds, so it is compared with RepeatEvery's
            // TotalMilliseconds.
            Func<TimeSpan, int> remaining = elapsed => (int)Call(typeof(ScheduledEventIntegration), s, "GetRemainingDuration", s.RepeatDuration, elapsed);
            // A run at 50 minutes still has one interval left; at 55 minutes it has not.
            Assert.Equal((int)s.RepeatEvery.TotalMilliseconds, remaining(TimeSpan.FromMinutes(50)));
            Assert.True(remaining(TimeSpan.FromMinutes(55)) < s.RepeatEvery.TotalMilliseconds);

            s.ScheduleMethod = ScheduleMethod.OneTime;
            // A one-time start a day in the past has no next run, so GetNextSchedule throws.
            s.StartTime = DateTime.Now.AddDays(-1);
            Assert.Throws<InvalidIntegrationActionException>(() => Next(s, DateTime.Now));
        }

        private static ScheduledEventIntegration Trigger(int sleepMs)
        {
            // Runs at once and repeats every 100 ms within a 400 ms window, so the probe's SleepMs
            // decides whether a run outlasts the window.
            var s = new ScheduledEventIntegration { ScheduleMethod = ScheduleMethod.Immediately, RepeatEvery = TimeSpan.FromMilliseconds(100), RepeatDuration = TimeSpan.FromMilliseconds(400) };
            s.Actions.Add(new ScheduleProbeAction { SleepMs = sleepMs });
            return s;
        }

        [Fact]
        public void Trigger_FiresActionsWithEventDateAndTime_ThenTheLicenceStopsTheRepeat()
        {
            var s = Trigger(0);
            var ctx = new ActionContext();
            // The first run completes and is counted; the call then throws instead of repeating.
            Assert.Throws<InvalidIntegrationActionException>(() => Call(typeof(ScheduledEventIntegration), s, "ExecuteActions", ctx, s));
            string seen;
            Assert.True(ScheduleProbeAction.Seen.TryDequeue(out seen));
            var parts = seen.Split('|');
            // EventDate uses the M/d/yyyy format, and EventTime must parse as a time no later than
            // now.
            Assert.Equal(DateTime.Now.ToString("M/d/yyyy"), parts[0]);
            Assert.True(TimeSpan.Parse(parts[1]) <= DateTime.Now.TimeOfDay);
            Assert.Equal(1, s.SuccessTriggerCount);
        }

        [Fact]
        public void Trigger_StopActionsAtDurationEnd_StopsALongAction()
        {
            // A 20 s sleep far exceeds the 400 ms window. With StopActionsAtDurationEnd, the run
            // is cancelled, ExecuteActions returns within 5 s, and one failure is counted.
            var s = Trigger(20000);
            s.StopActionsAtDurationEnd = true;
            var watch = Stopwatch.StartNew();
            Call(typeof(ScheduledEventIntegration), s, "ExecuteActions", new ActionContext(), s);
            Assert.True(watch.ElapsedMilliseconds < 5000);
            Assert.Equal(1, s.FailedTriggerCount);
            // The action can finish on another thread after ExecuteActions returns, so the test
            // polls for up to 5 s for the second entry, "cancelled".
            for (int i = 0; i < 50 && ScheduleProbeAction.Seen.Count < 2; i++)
                Thread.Sleep(100);
            Assert.Contains("cancelled", ScheduleProbeAction.Seen);
        }

        private string StartInstance()
        {
            var name = "ScheduleTests" + Guid.NewGuid().ToString("N");
            // Each test registers one folder and reads it as _instances[0]. Where the folder is
            // never created, deployment fails with EndpointNotFoundException.
            var folder = Path.Combine(IntegrationService.StoreFolder, name);
            _instances.Add(folder);
            return name;
        }

        private static DeploymentAction Deploy(string instance, string name = "Deployed")
        {
            // Retry is off by default, so an unreachable service fails at once.
            return new DeploymentAction { Name = name, Server = "localhost", ServiceInstanceName = instance, IntegrationFile = new IntegrationFile(), RetryDeployment = false };
        }

        [Fact]
        public void DeploymentAction_DeploysAndHandsTheResultToLaterActions()
        {
            var instance = StartInstance();
            Directory.CreateDirectory(_instances[0]);
            var group = new ActionGroup();
            group.Add(Deploy(instance));
            group.Add(new ScheduleProbeAction());
            // The deployment writes Deployed.integration, named after the action, and the probe
            // that follows sees a non-empty DeploymentTimeStamp and the deployed file's name.
            group.RunSynchronously(false);
            Assert.Equal(IntegrationActionStatus.RanToCompletion, group.Status);

            var deployed = IntegrationFile.Load(Path.Combine(_instances[0], "Deployed.integration"));
            Assert.Equal("Deployed", deployed.Name);
            string seen;
            Assert.True(ScheduleProbeAction.Seen.TryDequeue(out seen));
            var parts = seen.Split('|');
            Assert.NotEqual("", parts[2]);
            Assert.Equal("Deployed", parts[3]);
        }

        [Fact]
        public void DeploymentAction_ServiceUnreachable_RetriesAsSetThenReportsFailure()
        {
            var action = Deploy(StartInstance());
            action.RetryDeployment = true;
            action.RetryWhenServiceStarts = false;
            // DeploymentRetries 2 means three attempts, reported as 0, 1 and 2. With
            // RetryWhenServiceStarts off, it retries instead of waiting.
            action.DeploymentRetries = 2;
            action.TimeBetweenRetries = 0;
            var attempts = new List<int>();
            action.OnDeploymentFailedEvent += (a, ex, attempt) => { Assert.IsType<System.ServiceModel.EndpointNotFoundException>(ex); attempts.Add(attempt); };
            action.RunSynchronously(false);
            Assert.Equal(new[] { 0, 1, 2 }, attempts);
            Assert.False(Directory.Exists(_instances[0]));
        }

        [Fact]
        public void DeploymentAction_WaitsForTheServiceToStart()
        {
            var action = Deploy(StartInstance());
            action.RetryDeployment = true;
            action.TimeBetweenRetries = 0;
            var status = new List<string>();
            // The folder appears on the second status change, so the next attempt succeeds, and
            // three status texts are counted in all.
            action.OnDeploymentStatusChangedEvent += (a, text) => { status.Add(text); if (status.Count == 2) Directory.CreateDirectory(_instances[0]); };
            action.RunSynchronously(false);
            Assert.Equal(3, status.Count);
            Assert.True(File.Exists(Path.Combine(_instances[0], "Deployed.integration")));
        }

        [Fact]
        public void DeploymentAction_CancelEndsTheWaitForTheService()
        {
            var action = Deploy(StartInstance());
            action.RetryDeployment = true;
            // Run returns while the action waits for the absent service; Cancel must end that wait
            // within 3 s.
            action.Run(false);
            Thread.Sleep(300);
            action.Cancel();
            Assert.NotEqual(WaitStatus.Timedout, action.Wait(3000));
        }

        [Fact]
        public void DeploymentAction_RejectedDeployment_IsReportedWithoutRetry()
        {
            var instance = StartInstance();
            Directory.CreateDirectory(_instances[0]);
            // The existing "old" file makes the service reject the deployment with a
            // FaultException. It is reported once, not retried despite RetryDeployment, and the
            // file keeps its content.
            File.WriteAllText(Path.Combine(_instances[0], "Deployed.integration"), "old");
            var action = Deploy(instance);
            action.RetryDeployment = true;
            var failures = new List<Exception>();
            action.OnDeploymentFailedEvent += (a, ex, attempt) => failures.Add(ex);
            action.RunSynchronously(false);
            Assert.IsType<System.ServiceModel.FaultException>(Assert.Single(failures));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_instances[0], "Deployed.integration")));
        }

        [Fact]
        public void DeploymentSchedule_RightNowRunsOnce_AndAFutureTimeIsWaitedFor()
        {
            var instance = StartInstance();
            Directory.CreateDirectory(_instances[0]);
            var now = new DeploymentScheduleIntegration { DeploymentScheduleMethod = DeploymentScheduleMethod.RightNow };
            now.Actions.Add(Deploy(instance, "Now"));
            now.Run(new ActionContext(), false);
            Assert.Equal(WaitStatus.Completed, now.Wait(5000));
            Assert.Equal(1, now.SuccessTriggerCount);
            Assert.True(File.Exists(Path.Combine(_instances[0], "Now.integration")));

            // The start is 800 ms ahead; checking for at least 700 ms leaves room for timer slack.
            var later = new DeploymentScheduleIntegration { DeploymentScheduleMethod = DeploymentScheduleMethod.OnSpecifiedDate, StartTime = DateTime.Now.AddMilliseconds(800) };
            later.Actions.Add(Deploy(instance, "Later"));
            var watch = Stopwatch.StartNew();
            later.Run(new ActionContext(), false);
            Assert.Equal(WaitStatus.Completed, later.Wait(5000));
            Assert.True(watch.ElapsedMilliseconds >= 700);
            Assert.True(File.Exists(Path.Combine(_instances[0], "Later.integration")));
        }
    }
}
