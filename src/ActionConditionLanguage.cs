namespace Seagull.Integrations
{
    /// <summary>
    /// The language of a condition expression. DxPersistent is the older name of Criteria.
    /// </summary>
    public enum ActionConditionLanguage
    {
        Criteria = 0,
        DxPersistent = Criteria
    }
}
