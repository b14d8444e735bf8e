/*
 * A workflow action that evaluates its Message data target against the context variables. It
 * writes the text to the log at the configured Level. It then records the same text and level in
 * the response result before continuing with the base run.
 */
using System;
using System.Xml.Serialization;
using Seagull.Framework;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// 向日志写入消息的操作。
    /// </summary>
    [Serializable]
    [XmlRoot("MessageAction")]
    public class MessageAction : IntegrationAction
    {
        /// <summary>
        /// 初始化属性默认值。
        /// </summary>
        public void InitializeProperties_MessageAction()
        {
            Level = ActionMessageLevel.Info;
            Message = new DataTarget();
            Name = Resources.DefaultValue_WriteMessageAction_Name;
            // TypeName is derived from the default display name set on the line above, so the
            // order of these two assignments matters.
            TypeName = MakeActionTypeName(Name);
        }

        /// <summary>
        /// 日志消息级别。
        /// </summary>
        [XmlAttribute]
        public ActionMessageLevel Level { get; set; }

        /// <summary>
        /// 消息数据目标。
        /// </summary>
        [XmlElement]
        public DataTarget Message { get; set; }

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        public MessageAction()
        {
            InitializeProperties_MessageAction();
        }

        /// <inheritdoc />
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            // Cancellation is checked before the message is evaluated or written.
            ThrowIfCanceled();

            // Settings are read from actionCopy, not from this instance. If the copy is not a
            // MessageAction, nothing is logged but the base run still happens.
            var copyMessageAction = actionCopy as MessageAction;
            if (copyMessageAction != null)
            {
                // A null evaluation becomes an empty string, so the log entry and the result both
                // receive "" rather than null.
                string messageText = copyMessageAction.Message.ToStringValue(actionContext.Variables, CancelToken) ?? string.Empty;
                WriteMessage(actionContext, copyMessageAction.Level, messageText);

                actionContext.Response.Result.Properties.Message = messageText;
                actionContext.Response.Result.Properties.Level = copyMessageAction.Level;
            }
            return base.OnRun(actionContext, actionCopy);
        }
    }
}
