/*
 * Pauses an integration run for a set number of milliseconds and stops early on cancellation. The
 * constructor sets the delay to -1, which validation rejects, so the delay must be assigned before
 * the action is usable. OnRun then bumps the shared action counter, waits and logs.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Integrations.Integrations;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("DelayAction")]
    public class DelayAction : IntegrationAction
    {
        public void InitializeProperties_DelayAction()
        {
            this.DelayMilliseconds = -1;

            Name = Properties.Resources.DefaultValue_DelayAction_Name;
            TypeName = MakeActionTypeName(Name);

        }
        #region プロパティ

        [DefaultValue(-1)]
        [XmlAttribute()]
        public int DelayMilliseconds { get; set; }

        #endregion




        public DelayAction()
        {
            InitializeProperties_DelayAction();
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            // Zero is accepted and means no wait. Values of -1 and below are refused, which also
            // keeps WaitOne from ever receiving -1, its infinite-wait value.
            if (this.DelayMilliseconds <= -1)
            {
                throw new InvalidIntegrationActionException
                (Properties.Resources.Msg_DelayAction_InvalidDelayTime, DisplayName);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var properties = actionProperties as DelayAction;

            // The counter is only advanced when the variable set already defines it; it is never
            // created here.
            if (actionContext.Variables.Contains("NumberOfActionsExecuted"))
            {
                actionContext.Variables.NumberOfActionsExecuted = 
                    actionContext.Variables.NumberOfActionsExecuted + 1;
                WriteMessage( actionContext, ActionMessageLevel.Debug, 
                        "NumberOfActionsExecuted: " + actionContext.Variables.NumberOfActionsExecuted.ToString());
            }

            var cancellationToken = CancelToken;

            // Waits the full delay unless the token is signalled first. For example, a 5000 ms
            // delay cancelled after 200 ms returns early, and the next line then throws.
            cancellationToken.WaitHandle.WaitOne(properties.DelayMilliseconds);
            ThrowIfCanceled();

            WriteMessage(actionContext, ActionMessageLevel.Info, 
                Properties.Resources.DelayAction_WaitMessage, properties.DisplayName, properties.DelayMilliseconds);

            return base.OnRun(actionContext, actionProperties);
        }
    }
}
