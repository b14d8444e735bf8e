/*
 * A case condition that is true when the tested value equals at least one string in a list of
 * operands, where equality is decided by the base class Compare with optional numeric comparison.
 * The operands come from the constructor or from XML deserialization into Values. Values exposes
 * the live backing list, while GetOperands hands out a copy. ValidateCondition rejects an empty
 * list and any null or empty entry. Evaluate returns false on an empty list even when validation
 * was never run.
 */
using Seagull.Integrations.Properties;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("CaseActionConditionInAnyOf")]
    public class CaseActionConditionIsAnyOf : CaseActionCondition
    {
        public override CaseActionConditionType ConditionType
        {
            get { return CaseActionConditionType.IsAnyOf; }
        }

        public CaseActionConditionIsAnyOf()
        {
        }

        public CaseActionConditionIsAnyOf(IEnumerable<string> operands)
        {
            // AddRange throws ArgumentNullException when operands is null.
            _operands.AddRange(operands);
        }

        private List<string> _operands = new List<string>();
        /// <summary>
        /// Gets the values.
        /// </summary>
        /// <value>The values.</value>
        [XmlElement]
        public List<string> Values
        {
            get { return _operands; }
        }

        public override bool Evaluate(object variableValue, bool tryNumberComparer)
        {
            // Unlike _operands.Count == 1 (posibble for IsAnyOf), _operands.Count == 0 can never have True statement.
            if (this.Values.Count == 0)
            {
                return false;
            }

            // Find stops at the first operand for which Compare returns 0, and the result is true
            // when that operand is non-null.
            return this.Values.Find(operand => Compare(operand, variableValue, tryNumberComparer) == 0) != null;
        }

        public override List<string> GetOperands()
        {
            // Returns a copy, so a caller that edits the list does not change Values.
            return new List<string>(this.Values);
        }

        public override void ValidateCondition(bool tryNumberComparer)
        {
            List<string> values = GetOperands();

            if (values.Count == 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_CaseActionCondition_ValuesListEmpty);
            }

            // Rejects null entries as well as empty strings.
            if (values.Find(operand => string.IsNullOrEmpty(operand)) != null)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_CaseActionCondition_OneOfValuesIsEmpty);
            }
        }

        /// <summary>
        /// The display form ends with a colon, for example Values {"A","B"} gives "Case A, B:",
        /// while the culture-invariant form below gives "Case A, B".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Case {0}:", String.Join(", ", this.Values));
        }

        public override string ToCultureInvariantRepresentation()
        {
            return string.Format("Case {0}", String.Join(", ", this.Values));
        }
    }
}
