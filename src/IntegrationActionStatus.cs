namespace Seagull.Integrations
{
    /// <summary>
    /// The status of an action's task; the values are those of TaskStatus.
    /// </summary>
    public enum IntegrationActionStatus
    {
        Created = 0,
        WaitingForActivation = 1,
        WaitingToRun = 2,
        Running = 3,
        WaitingForChildrenToComplete = 4,
        RanToCompletion = 5,
        Canceled = 6,
        Faulted = 7
    }
}
