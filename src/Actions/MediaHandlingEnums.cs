using System;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// The member names are also the command-line words (/MediaHandling=Action=FormFeed), and the
    /// user strings are the script's element text.
    /// </summary>
    [Serializable]
    public enum MediaHandlingAction
    {
        [UserString("DriverSettings")]
        DriverSettings,
        [UserString("FormFeed")]
        FormFeed,
        [UserString("Alert")]
        Alert
    }

    [Serializable]
    public enum MediaHandlingOccurrence
    {
        [UserString("AtEndOfPrintJob")]
        AtEndOfPrintJob,
        [UserString("AfterDataChange")]
        AfterDataChange,
        [UserString("AfterNumberOfLabels")]
        AfterNumberOfLabels
    }

    [Serializable]
    public enum MediaHandlingItemType
    {
        [UserString("DatabaseField")]
        DatabaseField
    }
}
