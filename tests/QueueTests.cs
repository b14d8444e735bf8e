using System;
using System.Messaging;
using System.Reflection;
using System.Threading;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// Against the RabbitMQ broker that .ci/setup-queue.sh starts, through Mono's System.Messaging.
    /// </summary>
    public class QueueTests
    {
        private static string NewQueuePath() => @".\private$\test" + Guid.NewGuid().ToString("N");

        private static object Invoke(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// The steps of the trigger's receive loop past KeepRunning: receive, pick the formatter,
        /// run the actions on the body.
        /// </summary>
        private static bool ReceiveOnce(MessageQueueIntegration trigger, MessageQueue queue)
        {
            Message message = MSMQUtility.ReceiveMessageIfReadable(queue, trigger.Queue, CancellationToken.None, false);
            if (message == null)
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_NotReadable, trigger.DisplayName, trigger.Queue, "user");
            if (trigger.QueueMessageFormat == QueueMessageFormat.XML)
                message.Formatter = new XmlMessageFormatter(new[] { "System.String" });
            else
                message.Formatter = new PlainTextFormatter(trigger.QueueMessageEncoding.ToSystemTextEncoding());
            return (bool)Invoke(trigger, "ExecuteActions", new ActionContext(), trigger, message.Body);
        }

        private static MessageQueueIntegration CreateTrigger(QueueMessageFormat format, ActionTextEncoding encoding)
        {
            var trigger = new MessageQueueIntegration { Queue = NewQueuePath(), QueueMessageFormat = format, QueueMessageEncoding = encoding, CreateIfNotExist = true };
            trigger.Actions.Add(new CountingAction { Name = "Probe" + Guid.NewGuid().ToString("N"), Text = "%EventData%|%Qty%" });
            Invoke(trigger, "OnValidateQueuePath", trigger.Queue, false, true, trigger.Name);
            Assert.True(MessageQueue.Exists(trigger.Queue));
            return trigger;
        }

        [Theory]
        [InlineData(QueueMessageFormat.XML, ActionTextEncoding.UnicodeUTF8)]
        [InlineData(QueueMessageFormat.Text, ActionTextEncoding.UnicodeUTF8)]
        [InlineData(QueueMessageFormat.Text, ActionTextEncoding.UnicodeUTF16)]
        public void SentMessageFiresTheActionsWithItsBody(QueueMessageFormat format, ActionTextEncoding encoding)
        {
            var trigger = CreateTrigger(format, encoding);
            MSMQUtility.SendMessage(trigger.Queue, false, "Grüße 42", "label", false, format, encoding);
            using (var queue = MSMQUtility.OpenMessageQueue(trigger.Queue, true))
                Assert.True(ReceiveOnce(trigger, queue));
            Assert.Equal("Grüße 42|%Qty%", (string)trigger.Actions.Result.Variables["Seen"]);
        }

        [Fact]
        public void XmlVariablesBodySetsItsVariables()
        {
            var trigger = CreateTrigger(QueueMessageFormat.Text, ActionTextEncoding.UnicodeUTF8);
            trigger.ContentData.ContentDataType = ContentDataType.XmlVariables;
            MSMQUtility.SendMessage(trigger.Queue, false, "<Variables><Variable Name=\"Qty\">5</Variable></Variables>", "", false, QueueMessageFormat.Text, ActionTextEncoding.UnicodeUTF8);
            using (var queue = MSMQUtility.OpenMessageQueue(trigger.Queue, true))
                Assert.True(ReceiveOnce(trigger, queue));
            Assert.EndsWith("|5", (string)trigger.Actions.Result.Variables["Seen"]);
        }

        [Fact]
        public void MissingQueueIsReportedWithoutCreateIfNotExist()
        {
            var trigger = new MessageQueueIntegration { Queue = NewQueuePath() };
            Invoke(trigger, "OnValidateQueuePath", trigger.Queue, false, false, trigger.Name);
            Assert.False(MessageQueue.Exists(trigger.Queue));
            using (var queue = MSMQUtility.OpenMessageQueue(trigger.Queue, true))
                Assert.Contains(trigger.Queue, Assert.Throws<InvalidIntegrationActionException>(() => ReceiveOnce(trigger, queue)).Message);
        }

        [Fact]
        public void CancellingEndsAWaitingReceive()
        {
            var trigger = CreateTrigger(QueueMessageFormat.XML, ActionTextEncoding.UnicodeUTF8);
            var cancel = new CancellationTokenSource(300);
            var queue = MSMQUtility.OpenMessageQueue(trigger.Queue, true);
            Assert.ThrowsAny<OperationCanceledException>(() => MSMQUtility.ReceiveMessageIfReadable(queue, trigger.Queue, cancel.Token, false));
        }
    }
}
