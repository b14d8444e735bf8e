/*
 * Holds XML-serializable deployment timing. DeploymentSchedule pairs a deployment method,
 * Immediately by default, with a Schedule of recurrence fields. Schedule's constructor sets a
 * default for every field, including a start time at midnight of the next local day.
 */
using System;
using System.Xml.Serialization;
using Seagull.Integrations.Integrations;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("DeploymentSchedule")]
    public class DeploymentSchedule
    {
        public DeploymentSchedule()
        {
            DeploymentScheduleMethod = DeploymentScheduleMethod.Immediately;
            Schedule = new Schedule();
        }

        [XmlElement]
        public DeploymentScheduleMethod DeploymentScheduleMethod { get; set; }
        [XmlElement]
        public Schedule Schedule { get; set; }
    }

    [Serializable]
    [XmlRoot("Schedule")]
    public class Schedule
    {
        public Schedule()
        {
            // By default, only day 1 of the month is selected.
            DaysOfMonth = new int[] { 1 };
            DaysOfWeek = DaysOfTheWeek.Sunday;
            MonthsOfYear = Months.AllMonths;
            WeeksInterval = 1;
            WeeksOfMonth = WeeksOfTheMonth.First;
            RunOnLastDayOfMonth = false;

            // For example, a schedule created at 15:30 on the last day of a month starts at
            // 00:00:00 on the 1st of the next month; AddDays handles month and year rollover, and
            // the rebuilt DateTime has Unspecified kind.
            var tomorrow = DateTime.Now.AddDays(1);
            StartTime = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 0, 0, 0);
        }

        [XmlAttribute]
        public DateTime StartTime { get; set; }

        [XmlAttribute]
        public DaysOfTheWeek DaysOfWeek { get; set; }

        [XmlAttribute]
        public Months MonthsOfYear { get; set; }

        [XmlArray]
        public int[] DaysOfMonth { get; set; }

        [XmlAttribute]
        public int WeeksInterval { get; set; }

        [XmlAttribute]
        public WeeksOfTheMonth WeeksOfMonth { get; set; }

        [XmlAttribute]
        public bool RunOnLastDayOfMonth { get; set; }
    }
}
