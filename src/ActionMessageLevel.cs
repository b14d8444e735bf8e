namespace Seagull.Integrations
{
    /// <summary>
    /// The level of an action message, from the least to the most severe.
    /// </summary>
    public enum ActionMessageLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error
    }
}
