using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    /// <summary>
    /// Root of an integration response, the twin of IntegrationActionRequest. It carries the
    /// request's Version and how the wait on the actions ended.
    /// </summary>
    [Serializable]
    [XmlRoot("IntegrationActionResponse")]
    public class IntegrationActionResponse : ActionGroupResponse
    {
        static readonly string DefaultVersion = "1.0";

        public IntegrationActionResponse() : base()
        {
            Version = DefaultVersion;
            WaitStatus = WaitStatus.None;
        }

        [XmlAttribute]
        [DefaultValue("1.0")]
        public string Version { get; set; }

        [XmlAttribute]
        [DefaultValue(WaitStatus.None)]
        public WaitStatus WaitStatus { get; set; }

        /// <summary>Converts this instance into a JSON string.</summary>
        public string ToJson()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this);
        }
    }
}
