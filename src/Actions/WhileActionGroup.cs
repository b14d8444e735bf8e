/*
 * Loop group that keeps repeating its child actions while its run condition evaluates true, using
 * the loop hook of ActionGroup.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("WhileActionGroup")]
    public class WhileActionGroup : ActionGroup
    {
        public WhileActionGroup()
        {
            this.InitializeProperties_WhileActionGroup();
        }

        /// <summary>
        /// The iteration number plays no part here; each pass is decided only by the current result
        /// of RunCondition against the context.
        /// </summary>
        protected override bool CheckLoopCondition(int iterationRun, ActionContext actionContext)
        {
            return RunCondition(actionContext);
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            // This is only a warning, so validation still passes when a run condition is
            // combined with a Count of zero.
            if ((RunType == ActionRunType.UseSingleLineCondition || RunType == ActionRunType.UseMultiLineCondition) && Count == 0)
                WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_WhileActionGroup_RunForever, DisplayName);
        }

        public void InitializeProperties_WhileActionGroup()
        {
            // Only the display name is set; all other defaults come from ActionGroup.
            Name = "While Loop";
        }
    }
}
