/*
 * Defines an action-group request whose XML form carries three optional attributes: a version
 * string, whether the caller waits for a response, and a response timeout. The constructor sets
 * the same defaults that the write override skips, so a default request serializes with none of
 * these attributes. Reading an element without them leaves the defaults in place. FromXML rejects
 * null or empty input before handing the string to the framework serializer.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;
using System.ComponentModel;
using Seagull.BarTender.Services;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("IntegrationActionRequest")]
    public class IntegrationActionRequest : ActionGroup
    {
        /// <summary>
        /// These defaults must match the DefaultValue attributes and the values the write override
        /// omits; otherwise a request that is written and read back would come back with different
        /// settings.
        /// </summary>
        public IntegrationActionRequest()
        {
            WaitForResponse = true;
            WaitForResponseTimeout = -1;
            Version = DefaultVersion;
        }

        [XmlAttribute]
        [DefaultValue("1.0")]
        public string Version
        {
            get;
            set;
        }

        static readonly string DefaultVersion = "1.0";

        [XmlAttribute]
        [DefaultValue(true)]
        public bool WaitForResponse
        {
            get;
            set;
        }

        [XmlAttribute]
        [DefaultValue(-1)]
        public Int32 WaitForResponseTimeout
        {
            get;
            set;
        }

        public static IntegrationActionRequest FromXML(String xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }

            return Serializer.FromString<IntegrationActionRequest>(xml);
        }

        protected override void OnSerializeReadDerivedXmlAttributes(XmlReader reader)
        {
            Version = reader.GetAttribute("Version");
            // A missing Version attribute falls back to the default instead of staying null.
            if (Version == null)
            {
                Version = DefaultVersion;
            }

            var waitForResponse = reader.GetAttribute("WaitForResponse");
            if (waitForResponse != null)
            {
                try
                {
                    WaitForResponse = bool.Parse(waitForResponse);
                }
                catch
                {
                    // An unparsable value such as "yes" falls back to true, the default.
                    WaitForResponse = true;
                }
            }

            var waitForResponseTimeout = reader.GetAttribute("WaitForResponseTimeout");
            if (waitForResponseTimeout != null)
            {
                try
                {
                    WaitForResponseTimeout = int.Parse(waitForResponseTimeout);
                }
                catch
                {
                    // Unlike the -1 default, an unparsable timeout such as "abc" becomes 0.
                    WaitForResponseTimeout = 0;
                }
            }
        }

        protected override void OnSerializeWriteDerivedXmlAttributes(XmlWriter writer)
        {
            // Only non-default values are written: Version "1.0", WaitForResponse true and a
            // timeout of -1 produce no attributes, and a timeout of 30 writes
            // WaitForResponseTimeout="30".
            if (!String.IsNullOrEmpty(Version) && Version != DefaultVersion)
            {
                writer.WriteAttributeString("Version", Version);
            }
            if (!WaitForResponse)
            {
                writer.WriteAttributeString("WaitForResponse", WaitForResponse ? "true" : "false");
            }
            if (WaitForResponseTimeout != -1)
            {
                writer.WriteAttributeString("WaitForResponseTimeout", WaitForResponseTimeout.ToString());
            }
        }
    }
}
