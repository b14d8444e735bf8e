/*
 * Holds the XML-serializable record of one action run: its name, id, enabled flag, validation and
 * status, error and warning counts, last error, condition result, variables, messages and result.
 * The constructor creates every collection and sets the same defaults that the DefaultValue
 * attributes declare, so unchanged values can be left out of the XML. The ShouldSerialize methods
 * follow the naming pattern that XmlSerializer honors. They drop an empty ID, an empty variable
 * set and an empty message list, and they drop the Result unless the action ran to completion.
 * ToXml and FromXML pass the work to the framework Serializer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("ActionResponse")]
    public class ActionResponse : IActionResponse
    {
        public ActionResponse()
        {
            Name = string.Empty;
            Enabled = true;
            LastErrorMessage = string.Empty;
            ConditionExpressionResult = true;
            ErrorCountSinceStart = 0;
            WarningCountSinceStart = 0;
            VariablesDictionary = new VariableDictionary("Variable");
            Messages = new List<ActionMessage>();
            Result = new ActionResult();
        }

        [DefaultValue("")]
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public Guid ID { get; set; }

        [XmlAttribute]
        [DefaultValue(true)]
        public bool Enabled { get; set; }

        [DefaultValue("")]
        [XmlElement]
        public string LastErrorMessage { get; set; }

        [XmlAttribute]
        public bool Validated { get; set; }

        [XmlAttribute]
        public IntegrationActionStatus ActionStatus { get; set; }

        [DefaultValue(0)]
        [XmlAttribute]
        public int ErrorCountSinceStart { get; set; }

        [XmlAttribute]
        [DefaultValue(0)]
        public int WarningCountSinceStart { get; set; }

        [XmlAttribute]
        [DefaultValue(true)]
        public bool ConditionExpressionResult { get; set; }

        [XmlElement("Variables")]
        public VariableDictionary VariablesDictionary { get; set; }

        /// <summary>
        /// Returns the same instance as VariablesDictionary, typed dynamic so member access on it
        /// is bound at run time.
        /// </summary>
        public dynamic Variables => VariablesDictionary;

        [XmlElement("Result")]
        public ActionResult Result { get; set; }

        [XmlArrayItem("Message")]
        [XmlArray("Messages")]
        public List<ActionMessage> Messages { get; set; }

        public string ToXml()
        {
            return ToXml(null);
        }

        public string ToXml(string rootTagName)
        {
            return Seagull.Framework.Serialization.Serializer.ToString(this, rootTagName);
        }

        /// <summary>
        /// Generic, so it can read any type the framework serializer accepts, not only
        /// ActionResponse; null or empty input is rejected before the serializer is called.
        /// </summary>
        public static T FromXML<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }

            return Framework.Serialization.Serializer.FromString<T>(xml);
        }

        // Conditional Serialization
        public bool ShouldSerializeID()
        {
            return ID != Guid.Empty;
        }

        public bool ShouldSerializeResult()
        {
            // The constructor always creates a Result, but it is written only for RanToCompletion;
            // for any other status it is omitted.
            return ActionStatus == IntegrationActionStatus.RanToCompletion;
        }

        public bool ShouldSerializeVariablesDictionary()
        {
            // Relies on VariablesDictionary being non-null, as the constructor leaves it; an empty
            // dictionary produces no Variables element.
            return VariablesDictionary.Count >= 1;
        }

        public bool ShouldSerializeMessages()
        {
            // Like the variables check, this expects the list created in the constructor and omits
            // the Messages element when it has no items.
            return Messages.Count >= 1;
        }
    }
}
