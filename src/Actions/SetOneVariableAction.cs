using System;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;
using System.ComponentModel;
using System.Collections.Generic;
using Seagull.Integrations;
using System.Xml.Schema;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// A Test Integration Action to SET A Named variable
    /// </summary>
    public partial class SetOneVariableAction
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SetOneVariableAction()
        {
            // Every construction path gets the typed defaults set in
            // InitializeProperties_SetOneVariableAction.
            this.InitializeProperties_SetOneVariableAction();
        }
    }


    /// <summary>
    /// A Test Integration Action to SET A Named variable
    /// </summary>
    [Serializable, XmlRoot("SetOneVariableAction")]
    public partial class SetOneVariableAction : IntegrationAction
    {
        /// <summary>
        /// On Run
        /// </summary>
        /// <param name="actionContext"></param>
        /// <param name="actionProperties"></param>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Reads settings from the run copy rather than from this instance.
            SetOneVariableAction prop = (actionProperties as SetOneVariableAction);
            // An empty name sets nothing, but the base run still proceeds.
            if (!string.IsNullOrEmpty(prop.VariableName))
            {
                actionContext.Variables[prop.VariableName] = prop.VariableValue;
                // The same value is also returned in the response result under the variable name.
                actionContext.Response.Result.Properties[prop.VariableName] = prop.VariableValue;
            }

            return base.OnRun(actionContext, actionProperties);
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> list = base.GetOutputVariableInfoList(false);
            if (!string.IsNullOrEmpty(this.VariableName))
            {
                // The declared type comes from the runtime value. A null value declares the
                // variable with no type and no value.
                if (this.VariableValue != null)
                {
                    list.Add(new VariableInfo(this.VariableName, this.VariableValue.GetType(), this.VariableValue));
                }
                else
                {
                    list.Add(new VariableInfo(this.VariableName, null, null));
                }
            }
            return list;
        }

        #region Use of this Integration Action

        /// <summary>
        /// Initialize the action properties.
        /// </summary>
        /// <remarks>
        /// Limitations of designer variables being of a type of object 
        /// precludes having individual meaningful default values.  
        /// Individual action will initialized their properties with appropriately 
        /// typed default values.
        /// </remarks>
        public void InitializeProperties_SetOneVariableAction() // Methodname must be InitializeProperties_(ClassName)
        {
            this.Name = Resources.DefaultValue_SetOneVariableAction_Name;
            // Derived from Name, so Name must be assigned first.
            this.TypeName = this.MakeActionTypeName(this.Name);
            this.VariableName = string.Empty;
            // An empty string default makes the declared output type string until another value is
            // set.
            this.VariableValue = string.Empty;
        }

        #endregion Code and Properties for the use of the dialog

        #region Specific Properties of this Action

        /// <summary>
        /// The name of the variable.
        /// </summary>
        [XmlElement()]
        [DefaultValue("")]
        public string VariableName
        {
            get;
            set;
        }

        /// <summary>
        /// The value of the variable.
        /// </summary>
        [XmlElement()]
        public Object VariableValue
        {
            get;
            set;
        }

        #endregion // Specific Properties of this Action
    }
}
