namespace Seagull.Integrations
{
    /// <summary>
    /// The severity of a print job message.
    /// </summary>
    public enum PrintMessageSeverity
    {
        Information,
        Warning,
        Error
    }
}
