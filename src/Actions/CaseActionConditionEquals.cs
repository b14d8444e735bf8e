/*
 * Represents a case-style condition with one right-hand operand, Value, which is true when the
 * inherited Compare of the variable's value against that operand returns zero. Value is an XML
 * attribute. ValidateCondition rejects it when empty. It is rendered as "Case X:" for display and
 * as "Case X" for the culture-invariant form.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Seagull.Framework.Extensions;
using Properties_Resources = Seagull.Integrations.Properties.Resources;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Equals 條件式。
    /// </summary>
    [Serializable]
    [XmlRoot("CaseActionConditionEquals")]
    public class CaseActionConditionEquals : CaseActionCondition
    {
        public CaseActionConditionEquals()
        {
            // Without an argument the operand is "1", so a freshly built condition already passes
            // ValidateCondition.
            this.Value = "1";
        }

        public CaseActionConditionEquals(string rightOperand)
        {
            this.Value = rightOperand;
        }

        [XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// 判斷式類型。
        /// </summary>
        public override CaseActionConditionType ConditionType
        {
            get { return CaseActionConditionType.Equals; }
        }

        /// <summary>
        /// 評估目前條件設定的結果。
        /// </summary>
        /// <param name="variableValue">變數名稱相對應的值。</param>
        /// <param name="tryNumberComparer">是否嘗試進行數值比較。</param> 
        /// <returns>目前條件的評估結果。</returns>
        public override bool Evaluate(object variableValue, bool tryNumberComparer)
        {
            // Equality means only that Compare returns 0. tryNumberComparer is passed straight
            // through, so whether two spellings of one number match is left to Compare.
            return Compare(variableValue, this.Value, tryNumberComparer) == 0;
        }

        /// <summary>
        /// 取得此條件式所使用到的運算元清單。
        /// </summary>
        /// <returns>條件式所使用到的運算元清單。</returns>
        public override List<string> GetOperands()
        {
            // A null Value is reported as an empty string, so callers always get exactly one
            // non-null operand.
            return new List<string>() { this.Value ?? string.Empty };
        }

        /// <summary>
        /// 驗證屬性的內容是否為有效的條件設定。
        /// </summary>
        /// <param name="tryNumberComparer">是否嘗試進行數值比較。</param> 
        public override void ValidateCondition(bool tryNumberComparer)
        {
            // Both null and "" are rejected here.
            if (string.IsNullOrEmpty(this.Value))
            {
                throw new InvalidIntegrationActionException(Properties_Resources.Msg_CaseActionCondition_ValueIsEmpty);
            }
        }

        public override string ToString()
        {
            // The display form ends with a colon, unlike the invariant form below.
            return $"Case {this.Value}:";
        }

        public override string ToCultureInvariantRepresentation()
        {
            return $"Case {this.Value}";
        }
    }
}
