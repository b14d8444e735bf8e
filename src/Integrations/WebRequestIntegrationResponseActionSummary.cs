using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Xml.XPath;
using System.Windows.Forms;
using Seagull.Framework;
using Seagull.Framework.Serialization;
using System.Messaging;
using System.Resources;
using System.Reflection;
using System.Web;
using System.Xml.Schema;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Web;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// This class is used to create a response for web request results.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot( "IntegrationActionStatus", Namespace = "" )]
    public class WebRequestIntegrationResponseActionSummary
    {
        /// <summary>
        /// Constructs and Initializes the action summary.
        /// </summary>
        public WebRequestIntegrationResponseActionSummary()
        {
            // Messages starts non-null so ShouldSerializeMessages and ToJson can use Count and
            // enumerate it without a null check.
            Messages = new List<ActionMessage>();
        }

        /// <summary>
        /// Gets or Sets the action version
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public string Version { get; set; }

        /// <summary>
        /// Gets or Sets the result
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the WaitStatus.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public string WaitStatus { get; set; }

        /// <summary>
        /// Gets or Sets a value indicating if source is validated.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public bool Validated { get; set; }

        /// <summary>
        /// Gets or sets the ActionMessages
        /// </summary>
        [System.Xml.Serialization.XmlArray("ActionMessages")]
        [System.Xml.Serialization.XmlArrayItem("Message")]
        public List<ActionMessage> Messages { get; set; }

        /// <summary>
        /// Converts this instance into JSON string.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            string jsonString;
            try
            {
                // We use this hack to leverage the Serializer methods to filter out any properties within the current class and action message class that have been marked as unserializable.
                WebRequestIntegrationResponseActionSummary serializableCopyOfSelf = Serializer.FromString<WebRequestIntegrationResponseActionSummary>(Serializer.ToString(this));
                // Escaping is applied to the object returned by FromString rather than to this
                // instance.
                EscapeBackslashForJsonStringProperties(serializableCopyOfSelf);
                foreach (ActionMessage actionMessage in serializableCopyOfSelf.Messages)
                {
                    EscapeBackslashForJsonStringProperties(actionMessage);
                }

                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(serializableCopyOfSelf);
            }
            catch
            {
                // If the round trip or escaping throws, this instance is serialized directly,
                // without the filtering or the backslash doubling.
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this);
            }

            return jsonString;
        }

        /// <summary>
        /// Doubles each backslash in every public string property of obj; "a\b" becomes "a\\b".
        /// Only direct string properties change, so nested objects such as Messages must be passed
        /// in separately.
        /// </summary>
        private static void EscapeBackslashForJsonStringProperties(object obj)
        {
            PropertyInfo[] properties = obj.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                if (prop.PropertyType == typeof(string) && prop.GetValue( obj, null ) != null)
                {
                    string propVal = prop.GetValue( obj, null ) as string;
                    propVal = propVal.Replace("\\", "\\\\");
                    prop.SetValue(obj, propVal, null);
                }
            }
        }

        /// <summary>
        /// This method checks if messages to be serialized.
        /// </summary>
        /// <returns>Returns true if there is one or more messages. False otherwise</returns>
        public bool ShouldSerializeMessages()
        {
            // XmlSerializer finds this method by its naming convention; with an empty list the
            // ActionMessages element is left out entirely.
            return Messages.Count >= 1;
        }
    }
}
