namespace Seagull.Integrations
{
    /// <summary>
    /// How a wait for an action ended.
    /// </summary>
    public enum WaitStatus
    {
        None,
        Completed,
        Timedout,
        Canceled,
        Faulted
    }
}
