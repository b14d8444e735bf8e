namespace Seagull.Integrations
{
    /// <summary>
    /// A text encoding by its code page. Default and Binary are no code pages.
    /// </summary>
    public enum ActionTextEncoding
    {
        Default = 0,
        Binary = 1,
        UnicodeUTF16 = 1200,
        UnicodeUTF16BigEndian = 1201,
        WindowsDefault = 1252,
        ASCII = 20127,
        UnicodeUTF8 = 65001
    }
}
