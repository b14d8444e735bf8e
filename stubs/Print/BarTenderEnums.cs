// Stand-in for the label engine's Seagull.BarTender.Enums: the values of the legacy command-handler
// settings that the command-options converter reads.
namespace Seagull.BarTender.Enums
{
    public enum LoadFormatTypes
    {
        NoFormat = 0,
        ByFile = 1,
        ByField = 2
    }

    public enum PrinterTypes
    {
        STANDARD = 0,
        ByName = 1,
        ByField = 2
    }

    /// <summary>
    /// The predefined types 0 to 3 are read as numbers, so only the custom type is named.
    /// </summary>
    public enum DelimiterTypes
    {
        CustomDelimited = 4
    }
}
