namespace Seagull.Integrations
{
    /// <summary>
    /// Whether an integration starts with the service.
    /// </summary>
    public enum IntegrationStartupType
    {
        Automatic,
        Disabled
    }
}
