/*
 * Defines the base condition that decides whether a Case is selected, plus static helpers shared
 * by its subclasses. FromXml reads an XML element and picks the serialized type from the element
 * name: the base tag gives a default condition that matches every value, and each of the three
 * other tags gives its own subclass. Compare checks values as decimals when both sides parse as
 * numbers. Otherwise it uses a shared natural string comparer. CheckOverlappedCondition uses the
 * virtual Evaluate and GetOperands to test two conditions against each other. Equals relies on
 * ConditionType and GetOperands.
 */
using Seagull.Framework.Serialization;
using System.Collections.Generic;
using System.Xml;
using Seagull.Integrations.Properties;
using Seagull.Framework.Utility;
using System.Linq;
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// The conditions that whether a Case is selected or not
    /// </summary>
    [Serializable]
    [XmlRoot(CaseActionConditionTag)]
    public class CaseActionCondition
    {
        #region Constants
        internal const string CaseActionConditionTag = "CaseActionCondition";
        internal const string CaseActionConditionEqualsTag = "CaseActionConditionEquals";
        internal const string CaseActionConditionInBetweenTag = "CaseActionConditionInBetween";
        internal const string CaseActionConditionIsAnyOfTag = "CaseActionConditionInAnyOf";
        #endregion

        #region Static Methods

        /// <summary>
        /// True only for the base tag and the three subclass tags, so a caller can check whether
        /// FromXml will accept the reader's current element.
        /// </summary>
        public static bool IsCaseActionConditionXmlElement(string name)
        {
            return name == CaseActionConditionTag
                || name == CaseActionConditionEqualsTag
                || name == CaseActionConditionInBetweenTag
                || name == CaseActionConditionIsAnyOfTag;
        }
        /// <summary>
        /// Create a CaseActionCondition from XmlReader
        /// </summary>
        public static CaseActionCondition FromXml(XmlReader reader)
        {
            CaseActionCondition condition = null;
            // The subclass is chosen by element name alone; any other name throws
            // NotImplementedException carrying that name, so no null is ever returned.
            if (reader.Name == CaseActionConditionEqualsTag)
            {
                condition = Serializer.ReadObject<CaseActionConditionEquals>(reader);
            }
            else if (reader.Name == CaseActionConditionInBetweenTag)
            {
                condition = Serializer.ReadObject<CaseActionConditionInBetween>(reader);
            }
            else if (reader.Name == CaseActionConditionIsAnyOfTag)
            {
                condition = Serializer.ReadObject<CaseActionConditionIsAnyOf>(reader);
            }
            else if (reader.Name == CaseActionConditionTag)
            {
                condition = Serializer.ReadObject<CaseActionCondition>(reader);
            }
            else
            {
                throw new NotImplementedException(reader.Name);
            }

            return condition;
        }
        
        public void ToXml(XmlWriter writer)
        {
            Serializer.WriteObject(writer, this);
        }

        
        /// <summary>
        /// Convert operands to decimal for comparing.
        /// </summary>
        public static bool TryCompareNumber(object operandLeft,
            object operandRight, out int result)
        {
            // The out value stays 0 when either side fails to parse; parsing uses the current
            // culture's number format, after trimming whitespace.
            result = 0;
            //try to convert both operands to decimal for comparing
            decimal valueLeft, valueRight;
            if (decimal.TryParse(operandLeft.ToString().Trim(), out valueLeft)
                &&
                decimal.TryParse(operandRight.ToString().Trim(), out valueRight))
            {
                result = decimal.Compare(valueLeft, valueRight);
                return true;
            }

            return false;
        }

        public static int Compare(object operandLeft, object operandRight, bool tryNumberComparer = true)
        {
            int result = 0;
            //try to convert both operandLeft and operandRight to decimal for comparing
            if (tryNumberComparer && TryCompareNumber(operandLeft, operandRight, out result))
            {
                return result;
            }

            //otherwise compare as natural strings
            return _comparer.Compare(operandLeft.ToString().Trim(),
                operandRight.ToString().Trim());
        }

        //A helper for checking conditions
        public static bool IsNumber(object operand)
        {
            decimal value;
            return decimal.TryParse(operand.ToString().Trim(), out value);
        }

        //Check whether condition1 and condition2 are overlapped or not
        public static bool CheckOverlappedCondition(bool tryNumberComparer,
            CaseActionCondition condition1, CaseActionCondition condition2)
        {
            // The default condition's Evaluate returns true for any value, so it overlaps every
            // other condition.
            if (condition1.GetType() == typeof(CaseActionCondition) ||
                condition2.GetType() == typeof(CaseActionCondition))
            {
                return true;
            }

            CaseActionCondition otherCondition;
            CaseActionCondition rangeCondition;

            // When there is a range it ends up in rangeCondition, and the other condition's
            // operands are tested against it.
            if (condition1 is CaseActionConditionInBetween)
            {
                otherCondition = condition2;
                rangeCondition = condition1;
            }
            else
            {
                otherCondition = condition1;
                rangeCondition = condition2;
            }

            foreach (string operand in otherCondition.GetOperands())
            {
                if (rangeCondition.Evaluate(operand, tryNumberComparer))
                {
                    return true;
                }
            }

            // The reverse test catches overlaps that only show from the range's side, where none
            // of the other condition's operands fall inside the range.
            if (rangeCondition is CaseActionConditionInBetween)
            {
                foreach (string operand in rangeCondition.GetOperands())
                {
                    if (otherCondition.Evaluate(operand, tryNumberComparer))
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        #endregion

        public virtual CaseActionConditionType ConditionType
        {
            get { return CaseActionConditionType.None; }
        }

        /// <summary>
        /// The base version accepts every value, which makes this the default (catch-all) case.
        /// </summary>
        public virtual bool Evaluate(object variableValue, bool tryNumberComparer)
        {
            return true;
        }

        public virtual List<string> GetOperands()
        {
            return new List<string>();
        }

        /// <summary>
        /// Returns true for an empty operand list, so the default condition counts as all-numeric.
        /// </summary>
        public bool AreAllOperandsNumber()
        {
            foreach (string operand in GetOperands())
            {
                if (!IsNumber(operand))
                {
                    return false;
                }
            }

            return true;
        }

        public virtual void ValidateCondition(bool tryNumberComparer)
        {
        }

        /// <summary>
        /// Any exception thrown by ValidateCondition counts as invalid; the exception itself is
        /// discarded.
        /// </summary>
        public bool IsConditionValid(bool tryNumberComparer)
        {
            try
            {
                ValidateCondition(tryNumberComparer);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two conditions are equal when they have the same ConditionType and the same operands in
        /// the same order, because SequenceEqual is order-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            CaseActionCondition condition = obj as CaseActionCondition;
            if (condition == null)
            {
                return false;
            }

            if (ConditionType != condition.ConditionType)
            {
                return false;
            }

            var operands = GetOperands();
            var otherOperands = condition.GetOperands();
            return operands.SequenceEqual(otherOperands);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Localized text for display; matching in GotoAction.FindCaseAction uses
        /// ToCultureInvariantRepresentation instead.
        /// </summary>
        public override string ToString()
        {
            return Resources.DefaultValue_CaseAction_DisplayName_Default;
        }

        /// <summary>
        /// Fixed text that GotoAction.FindCaseAction compares with TargetSelectCaseCondition, so
        /// the match does not depend on the UI language.
        /// </summary>
        public virtual string ToCultureInvariantRepresentation()
        {
            return "Default";
        }

        #region Private Fields

        /// <summary>
        /// Shared by all calls to Compare for the non-numeric path.
        /// </summary>
        private static NaturalStringComparer _comparer = new NaturalStringComparer();

        #endregion
    }
}
