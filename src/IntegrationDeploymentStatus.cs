namespace Seagull.Integrations
{
    /// <summary>
    /// The state of a deployment.
    /// </summary>
    public enum IntegrationDeploymentStatus
    {
        None,
        Scheduled,
        Deploying,
        Deployed,
        Failed
    }
}
