/*
 * Defines an integration action that ends the run by throwing StopActionException, optionally
 * carrying an error message. OnRun always throws, using an empty message for a plain stop and the
 * substituted ErrorMessage when ReportError is set. OnRunException logs a StopActionException only
 * when its message is non-empty and sends every other exception to the base handling. OnValidate
 * rejects a configuration that asks to report an error but has no message.
 */
using System;
using System.Linq;
using Seagull.Framework;
using System.ComponentModel;
using System.Net.Mail;
using Seagull.Integrations.Integrations;
using Seagull.Framework.Exceptions;
using Seagull.Integrations.Properties;
using System.Xml.Serialization;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("StopAction")]
    public class StopAction : IntegrationAction
    {
        /// <summary>
        /// Gets or sets a value indicating whether to report an error when the action completes.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool ReportError { get; set; }

        /// <summary>
        /// Gets or sets the error message for the action to use if no clear message can be interpreted from task's data.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string ErrorMessage
        {
            get;
            set;
        }

        public StopAction()
        {
            InitializeProperties_StopAction();
        }

        /// <summary>
        /// Settings are read from actionProperties, not from this instance; if it is not a
        /// StopAction, the cast yields null and the next line throws NullReferenceException.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var reportErrorAction = actionProperties as StopAction;

            if (reportErrorAction.ReportError)
            {
                // The substituted text overwrites ErrorMessage on the properties object itself
                // before it becomes the exception message.
                reportErrorAction.ErrorMessage = actionContext.Variables.SubstituteTwice(reportErrorAction.ErrorMessage);
                throw new StopActionException(reportErrorAction.ErrorMessage);
            }
            else
            {
                // An empty message marks a normal stop, and OnRunException relies on that
                // emptiness to skip logging.
                throw new StopActionException(string.Empty);
            }
        }

        protected override void OnRunException(Exception exception, ActionContext actionContext)
        {
            if (exception is StopActionException)
            {
                // If substitution produces an empty message, nothing is logged even though
                // ReportError was set.
                if (!string.IsNullOrEmpty(exception.Message))
                {
                    LogExceptions(actionContext, exception);
                }
            }
            else
            {
                base.OnRunException(exception, actionContext);
            }
        }
        protected override void OnValidate()
        {
            base.OnValidate();
            // The check runs on the stored template, not on the substituted text, so a message
            // that substitutes to empty still passes validation.
            if (ReportError && string.IsNullOrEmpty(ErrorMessage))
                throw new InvalidIntegrationActionException(Resources.Msg_StopAction_EmptyErrorMessage, DisplayName);
        }

        public void InitializeProperties_StopAction()
        {
            Name = Resources.DefaultValue_StopAction_Name;
            ReportError = false;
            ErrorMessage = string.Empty;
        }
    }
}
