/*
 * Fires its child actions a fixed number of times, with a delay before each run. Each pass checks
 * for cancellation, sleeps IntervalMilliseconds, runs the actions and adds the pass to the trigger
 * count as a success or a failure. An exception is counted as a failure and rethrown, which ends
 * the loop.
 */
using System;
using System.Threading;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    [Serializable]
    [XmlRoot("TimeTriggerIntegration")]
    public class TimeTriggerIntegration : Integration
    {
        #region Properties

        [XmlAttribute]
        public int IntervalMilliseconds { get; set; }

        [XmlAttribute]
        public int IntervalCount { get; set; }

        #endregion

        #region Constructors

        public void InitializeProperties_TimeTriggerIntegration()
        {
            IntervalMilliseconds = 1000;
            IntervalCount = 1;
            Name = Seagull.Integrations.Properties.Resources.DefaultValue_ScheduledEventIntegration_Name;
            TypeName = MakeIntegrationTypeName(Name);
        }

        public TimeTriggerIntegration()
        {
            InitializeProperties_TimeTriggerIntegration();
        }
        #endregion Constructors

        #region Methods
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            TimeTriggerIntegration properties = actionCopy as TimeTriggerIntegration;

            WriteMessage(actionContext, ActionMessageLevel.Info, "Starting TimeTriggerIntegration Action...");

            // With the defaults (1000 and 1) the actions run once after one second; an
            // IntervalCount of zero or less skips the loop, and only the start and stop messages
            // are written.
            for (int i = 1; i <= properties.IntervalCount; ++i)
            {
                this.ThrowIfCanceled();

                // Thread.Sleep does not watch the cancel token, so a cancel during the sleep is
                // noticed only at the ThrowIfCanceled check on the next pass.
                Thread.Sleep(properties.IntervalMilliseconds);

                bool success = false;

                try
                {
                    this.RunActions(actionContext);

                    success = this.Actions.RunSuccessfully;
                }
                catch
                {
                    success = false;

                    throw;
                }
                finally
                {
                    // This runs in finally, so every pass is counted; success stays false unless
                    // RunActions returned and reported RunSuccessfully.
                    this.IncreaseTriggerCount(success);
                }
            }

            WriteMessage(actionContext, ActionMessageLevel.Info, "TimeTriggerIntegration Action Stopped.");

            return base.OnRun(actionContext, actionCopy);
        }

        protected override void OnRunCanceled(ActionContext actionContext)
        {
            base.OnRunCanceled(actionContext);
        }
        #endregion Methods
    }
}
