using System;

namespace Seagull.Integrations
{
    /// <summary>
    /// A scheduler severity with no match here (Debug, None) keeps the default, Information.
    /// </summary>
    [Serializable]
    public enum PrintMessageSeverity
    {
        Information,
        Warning,
        Error
    }
}
