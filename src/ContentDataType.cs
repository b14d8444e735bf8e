using System.Xml.Serialization;

namespace Seagull.Integrations
{
    /// <summary>
    /// How event content is read into variables.
    /// </summary>
    public enum ContentDataType
    {
        [UserString("Unstructured Data")]
        Unstructured,
        [UserString("XML")]
        XML,
        [UserString("BTXML")]
        BTXML,
        [UserString("XML Variables")]
        XmlVariables,
        [UserString("JSON Variables")]
        JsonVariables
    }
}
