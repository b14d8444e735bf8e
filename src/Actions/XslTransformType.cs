using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Represents the type of XSL transformation to be executed.
    /// </summary>
    [Serializable]
    public enum XslTransformType
    {
        /// <summary>
        /// Custom XSL transform, created using the XSL file created using by the user templates available in the installation folder
        /// </summary>
        [XmlEnum()]
        Custom,
        /// <summary>
        /// XSL transform used when setting BarTender data in a command to be sent to IBM WebSphere Transformation Extender (WTX) in another XSL Transform action
        /// </summary>
        [XmlEnum()]
        BTXML_To_IBMWebSphere,
        /// <summary>
        /// XSL transform used when converting IBM WebSphere Transformation Extender (WTX) output to BarTender-usable data in another XSL Transform action
        /// </summary>
        [XmlEnum()]
        IBMWebSphere_To_BTXML,
        /// <summary>
        /// XSL transform used when converting IBM WebSphere Transformation Extender (WTX) to BarTender-usable data with a print status in another XSL Transform action
        /// </summary>
        [XmlEnum()]
        IBMWebSphere_To_BTXMLWithPrintStatus,
        /// <summary>
        /// XSL transform used when converting Oracle WMS output to BarTender-usable data in another XSL Transform action
        /// </summary>
        [XmlEnum()]
        OracleWMS_To_BTXML,
        /// <summary>
        /// XSL transform used when converting SAP-generated XML to BarTender-usable data in another XSL Transform action
        /// </summary>
        [XmlEnum()]
        SAP_To_BTXML
    }
}
