namespace Seagull.Integrations
{
    /// <summary>
    /// How a group runs its children.
    /// </summary>
    public enum ActionGroupRunMethod
    {
        Sequential,
        Parallel
    }
}
