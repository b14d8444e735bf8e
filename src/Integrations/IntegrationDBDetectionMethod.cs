/*
 * Defines row-matching rules for database change detection, each overriding IsMatchRow to decide
 * from one field's text whether a row is picked up. AllRecords matches every row, and
 * FieldValueChange compares against a fixed Value. FieldTimestamp and FieldIncreasing record the
 * largest value seen while matching. UpdateDefaultLastValue then moves their DefaultLastValue past
 * that maximum, so later matching accepts only newer or larger values. The maximum lives on the
 * instance, so IsMatchRow must run over the rows before UpdateDefaultLastValue.
 */
using System;
using System.Xml.Serialization;
using Seagull.Framework;

namespace Seagull.Integrations.Integrations
{
    [Serializable]
    public class AllRecordsDbDetectionMethod : DbDetectionMethod
    {
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool CopyToTable { get; set; }

        [XmlAttribute]
        [System.ComponentModel.DefaultValue("")]
        public string Table { get; set; }

        public override bool IsMatchRow(string fieldValue)
        {
            return true;
        }
    }

    [Serializable]
    public class FieldValueChangeDbDetectionMethod : DbDetectionMethod
    {
        [XmlAttribute]
        [System.ComponentModel.DefaultValue("")]
        public string Value { get; set; }

        [XmlAttribute]
        [System.ComponentModel.DefaultValue("")]
        public string NewValue { get; set; }

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool UpdateFieldAfterProcessing { get; set; }

        /// <summary>
        /// XmlSerializer honours this ShouldSerialize method, so NewValue is written only when
        /// UpdateFieldAfterProcessing is true.
        /// </summary>
        public bool ShouldSerializeNewValue()
        {
            return UpdateFieldAfterProcessing;
        }

        /// <summary>
        /// A row matches when its text equals Value exactly, using an ordinal, case-sensitive
        /// comparison, or when both are dates and the dates are equal.
        /// </summary>
        public override bool IsMatchRow(string fieldValue)
        {
            DateTime timestamp, fieldTimestamp;
            if (DateTime.TryParse(Value, out timestamp) && DateTime.TryParse(fieldValue, out fieldTimestamp))
            {
                return fieldTimestamp == timestamp;
            }

            return fieldValue == Value;
        }
    }

    [Serializable]
    public class FieldTimestampDbDetectionMethod : DbDetectionMethod
    {
        /// <summary>
        /// Largest timestamp parsed so far by IsMatchRow on this instance, starting at
        /// DateTime.MinValue.
        /// </summary>
        DateTime maxTimestamp = DateTime.MinValue;

        public FieldTimestampDbDetectionMethod()
        {
            DefaultLastValue = default(DateTime);
        }

        [XmlAttribute]
        public DateTime DefaultLastValue { get; set; }

        /// <summary>
        /// Keeps DefaultLastValue out of the XML while it still equals the default DateTime.
        /// </summary>
        public bool ShouldSerializeDefaultLastValue()
        {
            return (DefaultLastValue != default(DateTime));
        }

        /// <summary>
        /// Moves the threshold to 1 ms past the largest timestamp seen, so a row at exactly that
        /// time is not matched again. If no seen timestamp reached the current threshold, nothing
        /// changes.
        /// </summary>
        public override void UpdateDefaultLastValue()
        {
            if (maxTimestamp >= DefaultLastValue)
            {
                DefaultLastValue = maxTimestamp.AddMilliseconds(1);
            }
        }

        public override bool IsMatchRow(string fieldString)
        {
            DateTime timestamp = DateTime.MinValue;
            // Unparsable text never matches and leaves the maximum unchanged.
            if (!DateTime.TryParse(fieldString, out timestamp))
            {
                return false;
            }

            if (timestamp > maxTimestamp)
            {
                maxTimestamp = timestamp;
            }

            return timestamp >= DefaultLastValue;
        }
    }

    [Serializable]
    public class FieldIncreasingDbDetectionMethod : DbDetectionMethod
    {
        /// <summary>
        /// Largest integer parsed so far by IsMatchRow, starting at 0.
        /// </summary>
        int maxValue = 0;

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(0)]
        public int DefaultLastValue { get; set; }

        /// <summary>
        /// Example: with DefaultLastValue 0, rows 3, 7 and 5 all match, and afterwards
        /// DefaultLastValue becomes 8. With no parsed rows, maxValue stays 0, so a DefaultLastValue
        /// of 0 still moves to 1.
        /// </summary>
        public override void UpdateDefaultLastValue()
        {
            if (maxValue >= DefaultLastValue)
            {
                DefaultLastValue = maxValue + 1;
            }
        }

        public override bool IsMatchRow(string fieldString)
        {
            int value = 0;
            // Text that is not an integer never matches and does not affect maxValue.
            if (!int.TryParse(fieldString, out value))
            {
                return false;
            }

            if (value > maxValue)
            {
                maxValue = value;
            }

            return value >= DefaultLastValue;
        }
    }
}
