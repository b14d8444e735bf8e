using Seagull.Integrations.Integrations;
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    public class MediaHandling
    {
        /// <summary>
        /// These defaults must match the DefaultValue attributes. XmlSerializer omits a property
        /// equal to its DefaultValue, and on load the constructor value is what remains.
        /// </summary>
        public MediaHandling()
        {
            Action = MediaHandlingAction.DriverSettings;
            Occurrence = MediaHandlingOccurrence.AtEndOfPrintJob;
            DataItemType = MediaHandlingItemType.DatabaseField;
            DataItemName = string.Empty;
            IgnoreCase = false;
            NumberLables = 1;
        }

        /// <summary>
        /// Specifies whether to use the driver setting, some additional actions, or to use the source value.
        /// </summary>
        [DefaultValue(MediaHandlingAction.DriverSettings)]
        [XmlAttribute]
        public MediaHandlingAction Action { get; set; }
        /// <summary>
        /// Specifies when to perform the action.  Certain actions may not have associated occurrences.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(MediaHandlingOccurrence.AtEndOfPrintJob)]
        public MediaHandlingOccurrence Occurrence { get; set; }
        /// <summary>
        /// The type of value the DataItemName belongs to. Only relevant when Occurrence is 'AfterDataChange'.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(MediaHandlingItemType.DatabaseField)]
        public MediaHandlingItemType DataItemType { get; set; }
        /// <summary>
        /// The name of a field or variable. Only relevant when Occurrence is 'AfterDataChange'.
        /// </summary>
        [DefaultValue("")]
        [XmlAttribute]
        public string DataItemName { get; set; }
        /// <summary>
        /// Whether to ignore case when comparing the value. Only relevant when Occurrence is 'AfterDataChange'.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IgnoreCase { get; set; }
        /// <summary>
        /// The number of labels after which to perform the action; 1 is the default number.
        /// </summary>
        [DefaultValue(1)]
        [XmlAttribute]
        public int NumberLables { get; set; }

        /// <summary>
        /// Occurrence is written only when Action is not DriverSettings. Otherwise it is dropped on
        /// save and loads back as AtEndOfPrintJob.
        /// </summary>
        public bool ShouldSerializeOccurrence()
        {
            return Action != MediaHandlingAction.DriverSettings;
        }

        /// <summary>
        /// The data-change settings are written only for AfterDataChange. For any other occurrence
        /// they are dropped on save and come back as the constructor defaults.
        /// </summary>
        public bool ShouldSerializeDataItemType()
        {
            return Occurrence == MediaHandlingOccurrence.AfterDataChange;
        }

        public bool ShouldSerializeDataItemName()
        {
            return Occurrence == MediaHandlingOccurrence.AfterDataChange;
        }

        public bool ShouldSerializeIgnoreCase()
        {
            return Occurrence == MediaHandlingOccurrence.AfterDataChange;
        }

        /// <summary>
        /// Written only for AfterNumberOfLabels; in every other case a loaded object has 1.
        /// </summary>
        public bool ShouldSerializeNumberLables()
        {
            return Occurrence == MediaHandlingOccurrence.AfterNumberOfLabels;
        }
    }
}
