// Stand-in for the label-printing engine's print scheduler (Seagull.Services.PrintScheduler).
// The engine is a host program that cannot be had here. This plain in-process replacement takes a
// BTXML script, checks that it is well-formed and that each document it names exists, records the
// job (the script it got) in the spool folder named by the app.config key
// "PrintSchedulerSpoolFolder" (the temp folder's PrintSchedulerSpool when unset), and answers
// with a status, messages and a response XML computed from the script. It prints nothing.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Seagull.Services.PrintScheduler
{
    /// <summary>
    /// The callers name one meaning in several ways, so the synonyms share a value.
    /// </summary>
    public enum ActionStatus
    {
        Queued,
        PrepbookIssued,
        Printed,
        Succeeded = Printed,
        Success = Printed,
        Failed,
        Error = Failed,
        Exception,
        Timeout,
        Canceled,
        Cancelled = Canceled
    }

    public class ActionMessage
    {
        public enum MessageSeverity
        {
            None,
            Debug,
            Info,
            Information = Info,
            Warning,
            Error
        }

        public string Category { get; set; }
        public int ID { get; set; }
        public string Text { get; set; }
        public MessageSeverity Severity { get; set; }
    }

    /// <summary>
    /// A job failure reported by the scheduler. It derives from the project's ActionException, so
    /// one class serves the catch in IntegrationAction.
    /// </summary>
    public class ActionException : Seagull.Integrations.ActionException
    {
        public ActionException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class BtXmlResult
    {
        public ActionStatus Status { get; set; }
        public string XmlResponse { get; set; }
        public IEnumerable<ActionMessage> Messages { get; set; }
        public Exception Exception { get; set; }
    }

    public class BtXmlAction
    {
        public const string SpoolFolderKey = "PrintSchedulerSpoolFolder";

        Task _job;
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public BtXmlAction()
        {
            PortNumber = 5170;
            PollingSleepTime = TimeSpan.FromSeconds(1);
        }

        public string XmlString { get; set; }
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string ServerName { get; set; }
        public int PortNumber { get; set; }
        public string InstanceName { get; set; }
        public bool IsInteractiveTask { get; set; }
        public string InteractiveUserName { get; set; }
        public bool UseImpersonation { get; set; }
        public int MaximumRetriesOnEngineFailure { get; set; }
        public bool CloseDocumentsAfterCompletion { get; set; }
        public TimeSpan PollingSleepTime { get; set; }
        public BtXmlResult Result { get; private set; }

        /// <summary>
        /// Submits the job and returns at once; Wait and Result give its outcome.
        /// </summary>
        public void Run(CancellationToken cancelToken)
        {
            var token = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, _cancel.Token).Token;
            _job = Task.Run(() => { Result = Execute(token); });
        }

        /// <summary>
        /// Returns false when the job has not ended within the time; -1 waits without limit.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return _job.Wait(milliseconds);
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled first.
        /// </summary>
        public bool Wait(CancellationToken cancelToken)
        {
            _job.Wait(cancelToken);
            return true;
        }

        public void Cancel()
        {
            _cancel.Cancel();
        }

        BtXmlResult Execute(CancellationToken token)
        {
            var messages = new List<ActionMessage>();
            var result = new BtXmlResult { Messages = messages, XmlResponse = string.Empty };
            try
            {
                if (!IsThisMachine(ServerName))
                {
                    var unreachable = new EndpointNotFoundException(string.Format("No print scheduler is listening at {0}:{1}.", ServerName, PortNumber));
                    return Fail(result, ActionStatus.Error, unreachable, "PrintAction", 0);
                }

                XElement script;
                try
                {
                    script = XDocument.Parse(XmlString ?? string.Empty).Root;
                }
                catch (XmlException e)
                {
                    return Fail(result, ActionStatus.Failed, new ActionException(1, "The BTXML script is not well-formed: " + e.Message), "BtXml", 1);
                }
                if (script.Name.LocalName != "XMLScript")
                {
                    return Fail(result, ActionStatus.Failed, new ActionException(1, "The script's root element is not XMLScript."), "BtXml", 1);
                }

                var response = new XElement("Response");
                foreach (var command in script.Elements("Command").SelectMany(c => c.Elements()))
                {
                    string document = (string)command.Element("Format");
                    if (document == null)
                    {
                        continue;
                    }
                    document = document.Trim();
                    if (!File.Exists(document))
                    {
                        return Fail(result, ActionStatus.Failed, new ActionException(2, string.Format("The document '{0}' was not found.", document)), "Print", 2);
                    }
                    var job = new XElement(command.Name, new XAttribute("Document", document));
                    if (command.Name == "Print")
                    {
                        string jobName = (string)command.Attribute("JobName") ?? Path.GetFileNameWithoutExtension(document);
                        string printer = (string)command.Element("PrintSetup")?.Element("Printer") ?? string.Empty;
                        job.Add(new XAttribute("JobName", jobName), new XAttribute("Printer", printer));
                        messages.Add(new ActionMessage { Category = "Print", ID = 0, Severity = ActionMessage.MessageSeverity.Info, Text = string.Format("Job '{0}' printed '{1}'.", jobName, document) });
                    }
                    response.Add(job);
                }

                token.ThrowIfCancellationRequested();
                string spoolFolder = ConfigurationManager.AppSettings[SpoolFolderKey];
                if (string.IsNullOrWhiteSpace(spoolFolder))
                {
                    spoolFolder = Path.Combine(Path.GetTempPath(), "PrintSchedulerSpool");
                }
                Directory.CreateDirectory(spoolFolder);
                string spoolFile = Path.Combine(spoolFolder, string.Format("{0:yyyyMMdd-HHmmss-fffffff}-{1:N}.xml", DateTime.UtcNow, Guid.NewGuid()));
                File.WriteAllText(spoolFile, XmlString);
                response.Add(new XAttribute("Spool", spoolFile));

                result.Status = ActionStatus.Printed;
                result.XmlResponse = new XElement("XMLScript", new XAttribute("Version", "2.0"), response).ToString();
            }
            catch (OperationCanceledException)
            {
                result.Status = ActionStatus.Canceled;
            }
            return result;
        }

        static BtXmlResult Fail(BtXmlResult result, ActionStatus status, Exception exception, string category, int id)
        {
            ((List<ActionMessage>)result.Messages).Add(new ActionMessage { Category = category, ID = id, Severity = ActionMessage.MessageSeverity.Error, Text = exception.Message });
            result.Status = status;
            result.Exception = exception;
            return result;
        }

        static bool IsThisMachine(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
            {
                return true;
            }
            string name = serverName.Trim();
            if (new[] { ".", "localhost", Environment.MachineName, Dns.GetHostName() }.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress address;
            if (!IPAddress.TryParse(name, out address))
            {
                return false;
            }
            return IPAddress.IsLoopback(address) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(address));
        }
    }
}
