/*
 * Adds a configured decimal amount to a named variable and stores the result under that name, both
 * in the context's variables and in the response's result properties. DecrementVariableAction
 * subtracts instead by overriding Calculate, the only arithmetic hook OnRun uses. OnRun reads the
 * current value by substituting the tagged variable name and converts it to decimal. It turns
 * conversion and overflow failures into ActionException. OnValidate requires a positive amount,
 * and GetOutputVariableInfoList advertises the variable as a decimal output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// 遞增變數值的動作。
    /// </summary>
    [Serializable]
    [XmlRoot("IncrementVariableAction")]
    public class IncrementVariableAction : IntegrationAction
    {
        /// <summary>
        /// 初始化此 Action 的建構式。
        /// </summary>
        public IncrementVariableAction()
        {
            // Defaults are a resource name, an empty VariableName and a step of 1. A derived
            // constructor runs after this one and may replace Name.
            this.InitializeProperties_IncrementVariableAction();
        }

        /// <summary>
        /// 覆寫父類別方法 OnRun()，做為此 Action 的進入點。
        /// </summary>
        /// <param name="actionContext">與其他 Action 共用的資料。</param>
        /// <param name="actionProperties">IntegrationAction 之實際執行個物件。</param>
        /// <returns>提供給下一個 Action 使用的資料。</returns>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // The variable name and the amount come from this settings object, which may be a
            // different instance from this. DisplayName and the virtual Calculate are still taken
            // from this.
            IncrementVariableAction properties = actionProperties as IncrementVariableAction;

            if (string.IsNullOrEmpty(properties.VariableName))
            {
                // An empty name is not fatal: a warning is logged and the run continues through
                // the base OnRun without touching any variable.
                this.WriteMessage(actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_CalculateVariableAction_InvalidVariableName, this.DisplayName);
                return base.OnRun(actionContext, actionProperties);
            }

            // The tagged form is what gets substituted, and it also appears in the error messages
            // below.
            string variableNameWithTag = VariableNames.GetVariableWithTags(properties.VariableName, false);

            decimal originalValue;
            try
            {
                // Example: the variable holds "5" and the amount is 1, which gives 6 for increment
                // and 4 for decrement. A non-numeric string raises FormatException, and a value
                // with no decimal conversion raises InvalidCastException.
                originalValue = Convert.ToDecimal((actionContext.Variables as VariableDictionary).SubstituteToObjectValue(variableNameWithTag));
                // Calculate is virtual, so the subclass's subtraction is applied here.
                originalValue = this.Calculate(originalValue, properties.ValueForCalculation);
            }
            catch (FormatException)
            {
                throw new ActionException(string.Format(Properties.Resources.Msg_IncrementDecrementVariableAction_VariableCannotConvertToNumber, this.DisplayName, variableNameWithTag));
            }
            catch (InvalidCastException)
            {
                throw new ActionException(string.Format(Properties.Resources.Msg_IncrementDecrementVariableAction_VariableCannotConvertToNumber, this.DisplayName, variableNameWithTag));
            }
            catch (OverflowException ex)
            {
                // Raised by a value too large for decimal, or by a sum or difference beyond the
                // decimal range.
                throw new ActionException(string.Format(Properties.Resources.Msg_Action_GeneralFailure, this.DisplayName, ex.Message));
            }

            // The result is stored under the plain name, not the tagged one used for reading.
            actionContext.Variables[properties.VariableName] = originalValue;
            actionContext.Response.Result.Properties[properties.VariableName] = originalValue;
            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// 覆寫父類別方法 OnValidate()，用來驗證此 Action 設定的正確性。
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            //ValueForCalculation 數值不可小於等於 0.
            if (this.ValueForCalculation <= 0)
            {
                // Zero or negative amounts are rejected, so the direction comes only from choosing
                // the increment or decrement class.
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_CalculateVariableAction_InvalidValue, this.DisplayName, this.ValueForCalculation);
            }
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> result = base.GetOutputVariableInfoList(false);

            // The output is listed only when a name is set, typed decimal to match what OnRun
            // stores.
            if (!String.IsNullOrEmpty(this.VariableName))
            {
                result.Add(new VariableInfo(this.VariableName, typeof(decimal)));
            }

            return result;
        }

        /// <summary>
        /// 進行計算的動作；子類別可覆寫此方法來定義增加或減少的動作。
        /// </summary>
        /// <param name="originalValue">系統原本的變數值。</param>
        /// <param name="valueForCalculation">要加減的值。</param>
        /// <returns>計算後的結果。</returns>
        public virtual decimal Calculate(decimal originalValue, decimal valueForCalculation)
        {
            return originalValue + valueForCalculation;
        }

        /// <summary>
        /// 設定與初始化 IncrementVariableAction 中各個屬性的預設值。
        /// </summary>
        public void InitializeProperties_IncrementVariableAction()
        {
            this.Name = Properties.Resources.DefaultValue_IncrementVariableAction_Name;
            this.VariableName = string.Empty;
            this.ValueForCalculation = 1;
        }

        /// <summary>
        /// 變數名稱。
        /// </summary>
        [DefaultValue("")]
        [XmlAttribute]
        public string VariableName { get; set; }

        /// <summary>
        /// 要進行加減的數值。
        /// </summary>
        [DefaultValue(1)]
        [XmlAttribute]
        public decimal ValueForCalculation { get; set; }
    }

    /// <summary>
    /// 遞減變數值的動作。
    /// </summary>
    [Serializable]
    [XmlRoot("DecrementVariableAction")]
    public class DecrementVariableAction : IncrementVariableAction
    {
        /// <summary>
        /// 初始化此 Action 的建構式。
        /// </summary>
        public DecrementVariableAction()
        {
            // This runs after the base constructor, so only Name is replaced. VariableName stays
            // "" and ValueForCalculation stays 1.
            this.InitializeProperties_DecrementVariableAction();
        }

        /// <summary>
        /// 進行計算的動作，意即減少的動作。
        /// </summary>
        /// <param name="originalValue">系統原本的變數值。</param>
        /// <param name="valueForCalculation">要減少的值。</param>
        /// <returns>減少後的結果。</returns>
        public override decimal Calculate(decimal originalValue, decimal valueForCalculation)
        {
            // Example: 10 with an amount of 3 gives 7.
            return originalValue - valueForCalculation;
        }

        /// <summary>
        /// 設定與初始化 DecrementVariableAction 中各個屬性的預設值。
        /// </summary>
        public void InitializeProperties_DecrementVariableAction()
        {
            this.Name = Properties.Resources.DefaultValue_DecrementVariableAction_Name;
        }
    }
}
