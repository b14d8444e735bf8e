/*
 * Wraps System.Messaging for integration actions: converting format names to plain queue paths,
 * telling remote from local queues, managing queues, and sending and receiving messages. Receives
 * wait in a way a CancellationToken can end, and transactional receives are downgraded for remote
 * queues. Acknowledged sends ask the target to report delivery to a private admin queue, fixed
 * once per process from the machine name, which the sender then polls by correlation id. Queue
 * handles are disposed by the method that opened them, except that a cancelled receive disposes
 * the caller's queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Seagull.Framework.MSMQ;

namespace Seagull.Integrations.Actions
{
    internal static class MSMQUtility
    {
        static private readonly string _adminPath;

        static MSMQUtility()
        {
            string computerName = ".";
            // If the machine name can't be read, "." for the local computer is kept.
            try { computerName = Environment.MachineName; }catch {}

            _adminPath = string.Format("{0}\\private$\\intergrationadmin", computerName);
        }

        static private string GetFormatNameMatchPattern(string format)
        {
            
            // The format argument is a regex fragment. QueuePath takes letters, digits,
            // underscores, hyphens, backslashes, dollar signs and dots. The optional ;JOURNAL,
            // ;DEADLETTER and ;DEADXACT groups each have to end the string.
            return string.Format(
                "FormatName:\\s*{0}" +      //Format name
                "\\s*" +                    //space(s)
                "(?'QueuePath'[a-zA-Z_0-9-\\\\$\\.]*)" +    //MyMachine1\DeliveryNot
                "(?'Journal'\\s*;\\s*JOURNAL$)?" +          //;Journal
                "(?'Deadletter'\\s*;\\s*DEADLETTER$)?" +    //;DeadLetter
                "(?'XactDeadletter'\\s*;\\s*DEADXACT$)?",   //;DeadXact
                format);
        }

        static private void WaitAsyncResult(IAsyncResult asyncResult, CancellationToken cancelToken)
        {
            // Returns on either cancellation or completion. Cancellation wins even if the
            // operation has also finished. Mono crashes in WaitAny on the receive's wait handle,
            // so the handle is waited on alone, in short steps.
            while (!asyncResult.AsyncWaitHandle.WaitOne(100) && !cancelToken.IsCancellationRequested) { }
            cancelToken.ThrowIfCancellationRequested();
        }

        static private Message ReceiveNonTransactionalMessage(MessageQueue messageQueue, CancellationToken cancelToken)
        {
            while (true)
            {
                IAsyncResult receiveAsyncResult = messageQueue.BeginReceive();
                WaitAsyncResult(receiveAsyncResult,cancelToken);
                Message message = messageQueue.EndReceive(receiveAsyncResult);
                // Mono ends a receive at once, with no message, on an empty queue: it is tried
                // again until a message comes.
                if (message != null)
                    return message;
                // Between empty receives it waits up to half a second, less if cancellation is
                // signalled, then throws if it was.
                cancelToken.WaitHandle.WaitOne(500);
                cancelToken.ThrowIfCancellationRequested();
            }
        }

        static private Message ReceiveTransactionalMessage(MessageQueue messageQueue, CancellationToken cancelToken)
        {
            // Exclusive receive access keeps other readers from taking the peeked message before
            // the transactional Receive below gets it.
            if (!messageQueue.DenySharedReceive)
                throw new ArgumentException("DenySharedReceive should be set 'true'");

            // The peek only waits, cancellably, until a message exists; the message is taken by
            // the synchronous Receive inside the transaction.
            IAsyncResult peekAsyncResult = messageQueue.BeginPeek();
            WaitAsyncResult(peekAsyncResult, cancelToken);
            messageQueue.EndPeek(peekAsyncResult);

            Message message = null;

            //we have a message we just dequeue of it
            using (MessageQueueTransaction messageQueueTran = new MessageQueueTransaction())
            {
                messageQueueTran.Begin();
                try
                {                    
                    message = messageQueue.Receive(messageQueueTran);
                    messageQueueTran.Commit();
                }
                catch
                {
                    // Aborting rolls the receive back, leaving the message on the queue, before
                    // the error is rethrown.
                    messageQueueTran.Abort();
                    throw;
                }                
            }
            return message;
        } 

        internal static string ConvertToQueuePath(string path)
        {
            // Non-format-name paths come back unchanged. Format names become the machine\queue
            // form. The result is null if no pattern matches or the result lacks two or three
            // backslash-separated parts.
            if (!path.StartsWith("FormatName:", StringComparison.OrdinalIgnoreCase))
                return path;
            List<string> formatNamePatternList = new List<string>();
            // Order matters because matches aren't anchored at the end. Tried first on
            // "FormatName:DIRECT=OS:host\q", the generic Direct= pattern would stop at the colon,
            // capture only "OS", fail the part count and return null.
            formatNamePatternList.Add(GetFormatNameMatchPattern(@"Direct\s*=\s*OS\s*:"));
            formatNamePatternList.Add(GetFormatNameMatchPattern(@"Direct\s*=\s*TCP\s*:"));
            formatNamePatternList.Add(GetFormatNameMatchPattern(@"Direct\s*=\s*"));
            formatNamePatternList.Add(GetFormatNameMatchPattern(@"Private\s*=\s*"));
            foreach (string formatNamePattern in formatNamePatternList.ToArray())
            {
                Match match = Regex.Match(path, formatNamePattern, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // Example: "FormatName:DIRECT=OS:host\q;JOURNAL" gives QueuePath "host\q" and
                    // then "host\q\Journal$", three parts.
                    string queue_path = match.Groups["QueuePath"].Value;
                    if (!string.IsNullOrWhiteSpace(match.Groups["Journal"].Value))
                        queue_path += @"\Journal$";
                    if (!string.IsNullOrWhiteSpace(match.Groups["Deadletter"].Value))
                        queue_path += @"\Deadletter$";
                    if (!string.IsNullOrWhiteSpace(match.Groups["XactDeadletter"].Value))
                        queue_path += @"\XactDeadletter$";

                    // For example "host\SYSTEM$\Deadletter$" becomes "host\Deadletter$", matched
                    // case-insensitively.
                    queue_path = Regex.Replace(queue_path, Regex.Escape(@"SYSTEM$\"), "", RegexOptions.IgnoreCase);

                    string[] queue_path_split = queue_path.Split('\\');
                    if (queue_path_split.Length < 2 || queue_path_split.Length > 3)
                        return null;

                    // This tests the pattern text, not the path. Private format names lack the
                    // "private$" segment, so "FormatName:PRIVATE=abc\12" becomes
                    // "abc\private$\12".
                    if (Regex.Match(formatNamePattern,"Private",RegexOptions.IgnoreCase).Success)
                        queue_path = queue_path.Insert(queue_path.IndexOf(@"\")+1, @"private$\");
                    return queue_path;
                }
            }

            return null;
        }

        internal static string ConvertToDirectOSFormatName(string path)
        {
            // When conversion yields null, string.Format inserts nothing and the result ends after
            // the colon.
            return string.Format(@"FormatName:DIRECT=OS:{0}", ConvertToQueuePath(path));
        }

        internal static bool IsRemoteQueue(string path)
        {
            string queuePath = ConvertToQueuePath(path);
            if (string.IsNullOrWhiteSpace(queuePath))
                throw new ArgumentException(string.Format("Invalid path '{0}'", path));
  
            // The first segment is the computer name; "." and the local machine name, compared
            // case-insensitively, count as local.
            string remoteComputerName = queuePath.Split('\\')[0];
            return  remoteComputerName != "." 
                    && string.Compare(remoteComputerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) != 0;
        }

        internal static void CreateAdminQueue()
        {
            // An existing admin queue is kept only if non-transactional and readable; otherwise it
            // is deleted and recreated non-transactional.
            if (MessageQueue.Exists(_adminPath))
            {
                using (MessageQueue adminQueue = new MessageQueue(_adminPath))
                {
                    if (adminQueue.Transactional || !adminQueue.CanRead)
                    {
                        MessageQueue.Delete(_adminPath);
                        CreateMessageQueue(_adminPath, false);
                    }
                }
            }
            else
            {
                CreateMessageQueue(_adminPath, false);
            }
        }

        internal static MessageQueue OpenMessageQueue(string path, bool sharedModeDenyReceive = false)
        {
            // The connection cache is off (the default), so every call opens a new queue handle.
            return new MessageQueue(path) { DenySharedReceive = sharedModeDenyReceive };
        }

        internal static bool IsWritable(string path)
        {
            using (MessageQueue messageQueue = OpenMessageQueue(path))
            {
                try
                {
                    return messageQueue.CanWrite;
                }
                catch { return false; }
            }
        }

        internal static bool IsServiceInstalled()
        {
            // ServiceName is compared with ==, so only the exact name "MSMQ" matches.
            List<ServiceController> serviceList = new List<ServiceController>(ServiceController.GetServices());
            return serviceList.Find(service => service.ServiceName == "MSMQ") != null;
        }

        internal static bool IsServiceRunning()
        {
            List<ServiceController> serviceList = new List<ServiceController>(ServiceController.GetServices());
            ServiceController msmqService = serviceList.Find(service => service.ServiceName == "MSMQ");
            // A missing service, or any status other than Running, gives false.
            if (msmqService == null)
                return false;
            return msmqService.Status == ServiceControllerStatus.Running;
        }

        internal static Message ReceiveMessage(MessageQueue messageQueue, string path, CancellationToken cancelToken, bool transactional)
        {
            try
            {
                // Remote queues are always read non-transactionally. If IsRemoteQueue throws on an
                // unconvertible path, the error is ignored and the caller's flag stands.
                if (IsRemoteQueue(path))
                    transactional = false;
            }
            catch { }


            if (transactional)
                return ReceiveTransactionalMessage(messageQueue, cancelToken);
            else
                return ReceiveNonTransactionalMessage(messageQueue, cancelToken);
        }
        
        internal static Message ReceiveMessageIfReadable(MessageQueue messageQueue, string path, CancellationToken cancelToken, bool transactional)
        {
            #region
            // The receive runs as a separate task so this thread can stop waiting on cancellation.
            // An error after cancellation disposes the caller's queue, which must not be used
            // afterwards, and yields null. Errors without cancellation propagate.
            Task<Message> receivingTask = Task.Factory.StartNew(
                 () =>
                 {
                     try
                     {
                         return ReceiveMessage(messageQueue, path, cancelToken, transactional);
                     }
                     catch
                     {
                         if (!cancelToken.IsCancellationRequested)
                             throw;
                         messageQueue.Dispose();
                         return null;
                     }
                 },
                 cancelToken);
            #endregion

            try
            {
                // Cancellation makes Wait throw OperationCanceledException at once; a fault's
                // AggregateException is unwrapped when it holds one error.
                receivingTask.Wait(cancelToken);
                return receivingTask.Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerExceptions.Count == 1)
                    throw ex.InnerExceptions[0];
                throw;
            }
        }

        /// <summary>
        /// Returns true only for a positive ReachQueue acknowledgement, and false for any other
        /// acknowledgement or once millisecondsTimeout elapses (immediately if it is zero or
        /// negative); cancellation throws.
        /// </summary>
        internal static bool SendAcknowledgingMessage(string path, bool transactional, string body, string label, bool recoverable,
        QueueMessageFormat queueMessageFormat, ActionTextEncoding actionTextEncoding,
        CancellationToken cancelToken, int millisecondsTimeout)
        {
            string messageId = string.Empty;

            //send a message to the target queue with required properties
            using (MessageQueue targetMessageQueue = OpenMessageQueue(path, false))
            {
                using (Message message = new Message(body) { Recoverable = recoverable, Label = label })
                {
                    message.AcknowledgeType = AcknowledgeTypes.FullReachQueue;
                    message.AdministrationQueue = new MessageQueue(_adminPath);
                    SendMessage(message, targetMessageQueue, transactional, queueMessageFormat, actionTextEncoding);
                    // The id exists only after sending and comes back as the acknowledgement's
                    // correlation id.
                    messageId = message.Id;
                }
            }

            //peek administration queue waiting for the Acknowledgement message
            using (MessageQueue adminMessageQueue = OpenMessageQueue(_adminPath, false))
            {
                adminMessageQueue.MessageReadPropertyFilter.CorrelationId = true;
                adminMessageQueue.MessageReadPropertyFilter.Acknowledgment = true;
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (stopwatch.ElapsedMilliseconds < millisecondsTimeout)
                {
                    try
                    {
                        // ReceiveByCorrelationId throws InvalidOperationException while no
                        // matching message is queued; that is caught and retried after up to 300
                        // ms.
                        using (Message ackMessage = adminMessageQueue.ReceiveByCorrelationId(messageId))
                            return ackMessage.Acknowledgment == Acknowledgment.ReachQueue;
                    }
                    catch (InvalidOperationException) { }
                    cancelToken.WaitHandle.WaitOne(300);
                    cancelToken.ThrowIfCancellationRequested();
                }
                return false;
            }
        }

        internal static void SendMessage(string path, bool transactional, string body, string label, bool recoverable,
        QueueMessageFormat queueMessageFormat, ActionTextEncoding actionTextEncoding)
        {
            //send a message to the target queue with required properties
            using (MessageQueue targetMessageQueue = OpenMessageQueue(path, false))
            {
                using (Message message = new Message(body) { Recoverable = recoverable, Label = label })
                {
                    SendMessage(message, targetMessageQueue, transactional, queueMessageFormat, actionTextEncoding);
                }
            }
        }

        private static void SendMessage(Message message, MessageQueue messageQueue, bool transactional,
        QueueMessageFormat queueMessageFormat, ActionTextEncoding actionTextEncoding)
        {
            try
            {
                // Any format other than XML uses PlainTextFormatter with the chosen encoding.
                if (queueMessageFormat == QueueMessageFormat.XML)
                    message.Formatter = new System.Messaging.XmlMessageFormatter(new string[] { "System.String" });
                else
                    message.Formatter = new PlainTextFormatter(actionTextEncoding.ToSystemTextEncoding());

                // The queue's own Transactional setting overrides the caller's flag; if a
                // MessageQueueException is thrown, the flag passed in is used.
                transactional = messageQueue.Transactional;
            }
            catch (MessageQueueException) { }

            // On a transactional queue the send is committed, or aborted and rethrown on failure.
            if (transactional)
            {
                MessageQueueTransaction transaction = new MessageQueueTransaction();
                transaction.Begin();
                try
                {
                    messageQueue.Send(message, transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Abort();
                    throw;
                }
            }
            else
            {
                messageQueue.Send(message);
            }
        }

        internal static void CreateMessageQueue(string path, bool transactional)
        {
            // Permission failures are ignored; the queue exists regardless.
            using (MessageQueue messageQueue = MessageQueue.Create(path, transactional))
            {
                try
                { MSMQQueueCreator.SetQueuePermissions(messageQueue); }
                catch
                { /*ignore*/ }
            }
 
            return;
        }

        internal static void CreateNewMessageQueue(string path, bool transactional)
        {
            // An existing queue and its messages are deleted first; permissions are then applied
            // again through a freshly opened handle.
            if (MessageQueue.Exists(path))
                DeleteMessageQueue(path);

            CreateMessageQueue(path, transactional);
            using (MessageQueue messageQueue = OpenMessageQueue(path, false))
            {
                try
                { MSMQQueueCreator.SetQueuePermissions(messageQueue); }
                catch
                { /*ignore*/ }
            }
        }

        internal static void DeleteMessageQueue(string path)
        {
            // Existence is checked on the converted queue path, while opening and deleting use the
            // path as given; a failed permission reset doesn't stop deletion.
            if (MessageQueue.Exists(ConvertToQueuePath(path)))
            {                
                try 
                {   
                    using (MessageQueue messageQueue = OpenMessageQueue(path, false))
                    {
                        messageQueue.ResetPermissions();
                    }
                }
                catch {/*ignore*/}
  
                MessageQueue.Delete(path);
            }

            return;
        }
    }
}
