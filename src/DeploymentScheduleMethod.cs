namespace Seagull.Integrations
{
    /// <summary>
    /// When a deployment runs.
    /// </summary>
    public enum DeploymentScheduleMethod
    {
        Immediately,
        RightNow,
        OnSpecifiedDate,
        OnSpecifiedDayOfWeek,
        OnSpecifiedDayOfMonth,
        OnSpecifiedWeekDayOfMonth
    }
}
