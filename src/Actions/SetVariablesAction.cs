/*
 * Copies the action's configured variables into the running context and into the response's result
 * properties. It also reports those variables as outputs, added after the base class's output
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("SetVariablesAction")]
    public class SetVariablesAction : IntegrationAction
    {
        #region Constructors
        public SetVariablesAction()
        {
            Name = Seagull.Integrations.Properties.Resources.DefaultValue_SetVariablesAction_Name;
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// actionProperties must be a SetVariablesAction. Its Variables are merged into the context
        /// variables and then into the result properties, and the base run then continues with the
        /// updated context.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            SetVariablesAction props = actionProperties as SetVariablesAction;
            actionContext.Variables.MergeFrom(props.Variables);
            actionContext.Response.Result.Properties.MergeFrom(props.Variables);

            return base.OnRun(actionContext, actionProperties);
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            // Passes false to the base whatever unconditional is, then adds one entry per stored
            // key. A null value gets a null type and a null value factory, because no type can be
            // read from it.
            List<VariableInfo> returnList = base.GetOutputVariableInfoList(false);
            foreach (String key in Private_VariableDictionary.Dictionary.Keys)
            {
                if (Private_VariableDictionary[key] != null)
                {
                    returnList.Add(new VariableInfo(key, Private_VariableDictionary[key].GetType(), Private_VariableDictionary[key]));
                }
                else
                {
                    returnList.Add(new VariableInfo(key, null, (Func<object>)null));
                }
            }
            return returnList;
        }
        #endregion Methods
    }
}
