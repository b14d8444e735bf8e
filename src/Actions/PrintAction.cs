/*
 * Turns one configured print step into an XML print script, submits it to a print scheduler, and
 * reports the outcome back through the action context. The public properties are XML-serialized
 * settings; their DefaultValue attributes match what InitializeProperties_PrintAction assigns, and
 * the ShouldSerialize methods drop empty collections from the saved form. At run time OnRun
 * resolves the server address, then ReplaceVariables rewrites the properties in place with
 * substituted context variables and fills _textData. Only after that does GenerateBTXMLString
 * build the script, and GetRecordsetsNode reads _textData, so that order matters. The job then
 * runs and, if waiting is on, its status, response and messages are mapped onto context variables
 * or exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Seagull.Framework.Collections;
using Seagull.Framework.Extensions;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;
using Path = Seagull.Repository.Path;
using BtXmlAction = Seagull.Services.PrintScheduler.BtXmlAction;
using BtXmlResult = Seagull.Services.PrintScheduler.BtXmlResult;

namespace Seagull.Integrations.Actions
{
    using ActionMessage = Seagull.Services.PrintScheduler.ActionMessage;

    /// <summary>
    /// Serializable print step whose properties are written as attributes or child elements of a
    /// PrintAction XML root, and which builds and submits its own script when run.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("PrintAction")]
    public class PrintAction : PrintActionBase
    {
        /// <summary>
        /// Assigns each property the same value as its DefaultValue attribute. XmlSerializer leaves
        /// out values equal to their DefaultValue, so a new action saves with almost no attributes.
        /// Changing a default here without changing the attribute, or the reverse, makes that value
        /// get written or lost on save.
        /// </summary>
        public void InitializeProperties_PrintAction()
        {
            Document = string.Empty;
            Printer = string.Empty;
            SaveAfterPrint = true;
            GenerateThumbnail = false;
            SaveCondition = "IfModified";
            CloseDocumentAfterPrint = false;
            PaperTray = string.Empty;
            CopiesPerSerialNumber = string.Empty;
            SerialNumbers = string.Empty;
            RecordRange = string.Empty;
            JobName = string.Empty;
            WaitForPrintJobToComplete = false;
            PrintJobTimeout = 0;
            UseDatabase = true;
            MaximumRetriesOnEngineFailure = 1;
            ResendFailedJobs = true;
            AllowStaticGraphics = true;
            AllowStaticObjects = true;
            AllowVariableDataOptimization = true;
            AllowSerialization = true;
            AllowGraphicsCaching = false;
            AllowFormatCaching = false;
            WarnWhenUsingTrueTypeFonts = false;
            MediaHandling = new MediaHandling();
            NamedDataSources = new SerializableBinaryStringDictionary();
            QueryPrompts = new List<QueryPromptData>();
            RecordSets = new List<RecordSetData>();
            PrintServer = string.Empty;
            Name = Resources.DefaultValue_PrintAction_Name;
            PrintResponseVariable = "Response";
            PollingSleepTime = 1000;
            IsInteractive = false;
        }

        [XmlAttribute, DefaultValue("")]
        public string Document { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string Printer { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string PaperTray { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool SaveAfterPrint { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool GenerateThumbnail { get; set; }
        [XmlAttribute, DefaultValue("IfModified")]
        public string SaveCondition { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool CloseDocumentAfterPrint { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string CopiesPerSerialNumber { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string SerialNumbers { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string RecordRange { get; set; }
        [XmlAttribute, DefaultValue("")]
        public string JobName { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool WaitForPrintJobToComplete { get; set; }
        /// <summary>
        /// Passed to the job wait and to the script's Timeout attribute only when it is non-zero.
        /// The error messages divide it by 1000.0, so 5000 is reported as 5.
        /// </summary>
        [XmlAttribute, DefaultValue(0)]
        public int PrintJobTimeout { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool UseDatabase { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool AllowFormatCaching { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool AllowGraphicsCaching { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool AllowSerialization { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool AllowStaticGraphics { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool AllowStaticObjects { get; set; }
        [XmlAttribute, DefaultValue(true)]
        public bool AllowVariableDataOptimization { get; set; }
        [XmlAttribute, DefaultValue(false)]
        public bool WarnWhenUsingTrueTypeFonts { get; set; }
        [XmlElement]
        public MediaHandling MediaHandling { get; set; }

        /// <summary>
        /// XmlSerializer calls ShouldSerializeX to decide whether X is written. MediaHandling is
        /// left out when it is null or its action is DriverSettings, and GenerateBTXMLString
        /// applies the same test to the script.
        /// </summary>
        public bool ShouldSerializeMediaHandling()
        {
            return (MediaHandling != null && MediaHandling.Action != MediaHandlingAction.DriverSettings);
        }

        [XmlElement]
        public List<RecordSetData> RecordSets { get; set; }

        /// <summary>
        /// Also used as the guard in ReplaceVariables and GetRecordsetsNode, so a null list is
        /// never enumerated.
        /// </summary>
        public bool ShouldSerializeRecordSets()
        {
            return (RecordSets != null && RecordSets.Count > 0);
        }

        public SerializableBinaryStringDictionary NamedDataSources { get; set; }

        public bool ShouldSerializeNamedDataSources()
        {
            return (NamedDataSources != null && NamedDataSources.Count > 0);
        }

        [XmlElement]
        public List<QueryPromptData> QueryPrompts { get; set; }

        public bool ShouldSerializeQueryPrompts()
        {
            return (QueryPrompts != null && QueryPrompts.Count > 0);
        }

        [XmlAttribute, DefaultValue("")]
        public string PrintServer { get; set; }

        [XmlAttribute, DefaultValue("Response")]
        public string PrintResponseVariable { get; set; }

        /// <summary>
        /// Milliseconds between status polls; OnRun passes it through TimeSpan.FromMilliseconds, so
        /// the default 1000 is one second.
        /// </summary>
        [XmlAttribute, DefaultValue(1000)]
        public int PollingSleepTime { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool IsInteractive { get; set; }

        /// <summary>
        /// Only takes effect when ResendFailedJobs is true; otherwise OnRun sends 0 retries to the
        /// job.
        /// </summary>
        [XmlAttribute, DefaultValue(1)]
        public int MaximumRetriesOnEngineFailure { get; set; }

        [XmlAttribute, DefaultValue(true)]
        public bool ResendFailedJobs { get; set; }

        Seagull.Framework.Logging.Log _log = new Seagull.Framework.Logging.Log();

        public PrintAction()
        {
            InitializeProperties_PrintAction();
        }

        /// <summary>
        /// Text of the record set that takes its data from a variable. ReplaceVariables fills it
        /// and GetRecordsetsNode writes it, so it only holds the right value between those two
        /// calls.
        /// </summary>
        string _textData = string.Empty;

        /// <summary>
        /// Rewrites the settings in place with context variables resolved, so every step after it
        /// sees the final values. It validates copies and serial numbers the same way OnValidate
        /// does, but after substitution.
        /// </summary>
        void ReplaceVariables(ActionContext context)
        {
            // Quote characters around the substituted path are stripped. For example, a variable
            // that yields "C:\a.btw" with quotes becomes C:\a.btw, and a path that substitutes to
            // nothing is rejected.
            Document = StringUtility.RemoveEnclosingChars(context.Variables.SubstituteTwice(Document), enclosingChar: '"');
            if (string.IsNullOrEmpty(Document))
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidDocumentPath, DisplayName);
            }
            Printer = context.Variables.SubstituteTwice(Printer);
            PaperTray = context.Variables.SubstituteTwice(PaperTray);

            int copies = 0;
            // Empty text and the literal "-1" skip both substitution and the check. Any other
            // result must parse as an integer of at least 1, so "0" and "abc" both throw.
            if (!string.IsNullOrEmpty(CopiesPerSerialNumber) && !CopiesPerSerialNumber.Equals("-1"))
            {
                CopiesPerSerialNumber = context.Variables.SubstituteTwice(CopiesPerSerialNumber);
                if (!int.TryParse(CopiesPerSerialNumber, out copies) || copies <= 0)
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidCopies, DisplayName, CopiesPerSerialNumber);
                }
            }

            if (!string.IsNullOrEmpty(SerialNumbers) && !SerialNumbers.Equals("-1"))
            {
                SerialNumbers = context.Variables.SubstituteTwice(SerialNumbers);
                // The copies local is reused for this parse. Unlike copies, a serial number count
                // of 0 is accepted here; only negatives or non-numbers throw.
                if (!int.TryParse(SerialNumbers, out copies) || copies < 0)
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidSerialNumbers, DisplayName, SerialNumbers);
                }
            }

            RecordRange = context.Variables.SubstituteTwice(RecordRange);
            JobName = context.Variables.SubstituteTwice(JobName);
            _textData = string.Empty;
            // Only sets that do not read from a variable get their file, delimiter and SQL
            // substituted. A variable-based set instead copies the variable's value into
            // _textData: a DbRecordSet through ToString, a string as is, and any other type leaves
            // _textData unchanged. With several variable-based sets, each one overwrites
            // _textData, so the last one wins.
            if (ShouldSerializeRecordSets())
            {
                foreach (var set in RecordSets)
                {
                    if (set.Type != RecordSetType.VariableName)
                    {
                        set.FileName = context.Variables.SubstituteTwice(set.FileName);
                        set.FieldDelimiter = context.Variables.SubstituteTwice(set.FieldDelimiter);
                        set.SQLStatement = context.Variables.SubstituteTwice(set.SQLStatement);
                    }
                    else if(!string.IsNullOrEmpty(set.DataSourceVariableName))
                    {
                        if(context.Variables[set.DataSourceVariableName] is DbRecordSet)
                        {
                            _textData = (context.Variables[set.DataSourceVariableName] as DbRecordSet).ToString();
                        }
                        else if(context.Variables[set.DataSourceVariableName] is string)
                        {
                            _textData = context.Variables[set.DataSourceVariableName];
                        }
                    }
                }
            }
            if (ShouldSerializeQueryPrompts())
            {
                foreach (var prompt in QueryPrompts)
                {
                    prompt.Name = context.Variables.SubstituteTwice(prompt.Name);
                    prompt.Value = context.Variables.SubstituteTwice(prompt.Value);
                    prompt.UserPrompt = context.Variables.SubstituteTwice(prompt.UserPrompt);
                    prompt.DefaultReply = context.Variables.SubstituteTwice(prompt.DefaultReply);
                }
            }
            if (ShouldSerializeNamedDataSources())
            {
                // Keys can change on substitution, so entries cannot be updated in place. A
                // snapshot is taken, the dictionary is cleared, and each substituted pair is added
                // back.
                List<KeyValuePair<string, SerializableString>> namedDataSources = NamedDataSources.ToList();
                NamedDataSources.Clear();
                foreach (KeyValuePair<string, SerializableString> namedDataSource in namedDataSources)
                {
                    string key = (string)context.Variables.SubstituteTwice(namedDataSource.Key);
                    string value = (string)context.Variables.SubstituteTwice(namedDataSource.Value);
                    NamedDataSources.Add(key, (SerializableString)value);
                }
            }
        }

        /// <summary>
        /// Runs the step against actionProperties, which must be a PrintAction; any other type
        /// throws before anything is sent. A timeout, an error or a cancel reported by the job
        /// becomes an exception. Any other result falls through to the base run.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            PrintAction printProperties = actionProperties as PrintAction;
            if (printProperties == null)
            {
                throw new InvalidOperationException();
            }

            ThrowIfCanceled();

            // An empty PrintServer means this machine's name is used. The address is substituted
            // and split into server name, port and instance name before the properties are
            // rewritten.
            string serverName = GetPrintServerAddress(printProperties.PrintServer);
            serverName = actionContext.Variables.SubstituteTwice(serverName);
            var parser = new SimpleAddressParser(serverName);
            printProperties.ReplaceVariables(actionContext);

            var responseContext = actionContext.Response;
            var job = new BtXmlAction();
            job.CloseDocumentsAfterCompletion = printProperties.CloseDocumentAfterPrint;
            // The script is generated after ReplaceVariables, so it carries substituted values and
            // the _textData read from variables. A relative Document path is resolved against the
            // default document folder.
            job.XmlString = printProperties.GenerateBTXMLString(GetDefultBtwDocumentFolder(actionContext.Variables, null));
            job.PollingSleepTime = TimeSpan.FromMilliseconds(this.PollingSleepTime);
            job.ID = this.GUID;
            job.Name = this.Name;
            // For example, with ResendFailedJobs false the job gets 0 retries whatever
            // MaximumRetriesOnEngineFailure holds.
            job.MaximumRetriesOnEngineFailure = ResendFailedJobs ? MaximumRetriesOnEngineFailure : 0;
            job.ServerName = parser.ServerName;
            job.IsInteractiveTask = printProperties.IsInteractive;
            job.InteractiveUserName = GetInteractiveUser();
            job.UseImpersonation = true;
            // The generated script is published as a context variable before the job runs, so it
            // is available even if the run throws.
            actionContext.Variables["PrintBTXMLScript"] = job.XmlString;

            // A port of 0 or a blank instance name from the parser is treated as not given, and
            // the job keeps its own values.
            if (parser.ServerPort != 0)
            {
                job.PortNumber = parser.ServerPort;
            }

            if (!string.IsNullOrWhiteSpace(parser.InstanceName))
            {
                job.InstanceName = parser.InstanceName;
            }

            job.Run(CancelToken);

            SetResultStatus(actionContext, PrintActionResult.Submitted);
            // The message list is reset after submission, so a later step never sees messages from
            // an earlier job.
            actionContext.Variables.PrintJobMessages = new List<PrintMessage>();

            if (printProperties.WaitForCompletion)
            {
                // A positive timeout is only used when WaitForPrintJobToComplete is set. For
                // example, true with 5000 waits with 5000, while false, or a timeout of 0, passes
                // -1.
                int timeOut = (WaitForPrintJobToComplete && printProperties.PrintJobTimeout > 0) ? printProperties.PrintJobTimeout : -1;
                if (!job.Wait(timeOut))
                {
                    SetResultStatus(actionContext, PrintActionResult.Timeout);
                    // On timeout the job is cancelled only when errors are not ignored. The
                    // exception is thrown in both cases, and the Timeout status is already stored.
                    if (!printProperties.IgnoreErrors)
                    {
                        job.Cancel();
                    }
                    throw new ActionException(string.Format(Properties.Resources.Msg_PrintAction_TimedOut, PrintJobTimeout / 1000.0));
                }

                var result = job.Result;
                // The raw XML response goes both into the named variable and into the response
                // result's properties. A blank variable name skips both.
                if (!String.IsNullOrWhiteSpace(printProperties.PrintResponseVariable))
                {
                    actionContext.Variables[PrintResponseVariable] = result.XmlResponse;
                    responseContext.Result.Properties[PrintResponseVariable] = result.XmlResponse;
                }
                SetResultStatus(actionContext, GetPrintActionResultFromStatus(result.Status));

                var errorMessage = ResultMessageHandling(actionContext, result);
                // The status is stored before this switch, so PrintJobStatus is set even when an
                // exception follows.
                switch (result.Status)
                {
                    case Services.PrintScheduler.ActionStatus.Canceled:
                        throw new OperationCanceledException();
                    case Services.PrintScheduler.ActionStatus.Error:
                        //copy any error message
                        string detailedMessage = string.Empty;
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            detailedMessage = errorMessage;
                        }
                        // A scheduler that cannot be reached gets a message naming the document
                        // and the communication problem. Other errors name JobName, or the
                        // document's file name when JobName is blank.
                        if (result.Exception is System.ServiceModel.EndpointNotFoundException)
                        {
                            string printingDocumentError = string.Format(Resources.Msg_PrintDocumentAction_PrintScheduler_Exception, printProperties.Document);
                            string communicationException = string.Format(Resources.Msg_PrintScheduler_CommunicationExceptionBase, detailedMessage);
                            detailedMessage = string.Format("{0} {1}", printingDocumentError, communicationException);
                            throw new ActionException(detailedMessage);
                        }
                        var documentName = string.IsNullOrWhiteSpace(JobName) ? Path.GetFileName(printProperties.Document) : JobName;
                        throw new ActionException(string.Format(Properties.Resources.Msg_PrintAction_Error, documentName, detailedMessage));
                    case Services.PrintScheduler.ActionStatus.Timeout:
                        throw new ActionException(string.Format(Properties.Resources.Msg_PrintAction_TimedOut, printProperties.PrintJobTimeout / 1000.0));
                }
            }

            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Design-time checks on the unsubstituted settings. Values that still contain unresolved
        /// variables are skipped, because they can only be checked after substitution in
        /// ReplaceVariables.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            if (string.IsNullOrEmpty(Document))
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidDocumentPath, DisplayName);
            }
            int copies = 0;
            if (!string.IsNullOrEmpty(CopiesPerSerialNumber) && !CopiesPerSerialNumber.Equals("-1") && !DynamicConcurrentDictionary.HasUnresolvedVariables(CopiesPerSerialNumber))
            {
                if (!int.TryParse(CopiesPerSerialNumber, out copies) || copies <= 0)
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidCopies, DisplayName, CopiesPerSerialNumber);
                }
            }

            if (!string.IsNullOrEmpty(SerialNumbers) && !SerialNumbers.Equals("-1") && !DynamicConcurrentDictionary.HasUnresolvedVariables(SerialNumbers))
            {
                if (!int.TryParse(SerialNumbers, out copies) || copies < 0)
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_PrintAction_InvalidSerialNumbers, DisplayName, SerialNumbers);
                }
            }
        }

        /// <summary>
        /// The base list is always requested with false. The response variable and PrintJobMessages
        /// are only listed when the job is waited on, or when the caller asks for everything.
        /// PrintJobStatus is always listed.
        /// </summary>
        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            var variableList = base.GetOutputVariableInfoList(false);

            if (WaitForCompletion || unconditional)
            {
                if (!String.IsNullOrWhiteSpace(PrintResponseVariable))
                {
                    variableList.Add(new VariableInfo(PrintResponseVariable, typeof(string)));
                }

                variableList.Add(new VariableInfo("PrintJobMessages", typeof(List<PrintMessage>)));
            }

            variableList.Add(new VariableInfo("PrintJobStatus", typeof(PrintActionResult)));

            return variableList;
        }

        /// <summary>
        /// Copies a scheduler message field by field and maps its severity onto the local enum. A
        /// severity outside the three handled cases leaves PrintMessage's default severity.
        /// </summary>
        public static PrintMessage FromServiceMessage(ActionMessage msg)
        {
            var message = new PrintMessage();
            message.Category = msg.Category;
            message.ID = msg.ID;
            message.Text = msg.Text;

            switch (msg.Severity)
            {
                case ActionMessage.MessageSeverity.Error:
                    message.Severity = PrintMessageSeverity.Error;
                    break;
                case ActionMessage.MessageSeverity.Info:
                    message.Severity = PrintMessageSeverity.Information;
                    break;
                case ActionMessage.MessageSeverity.Warning:
                    message.Severity = PrintMessageSeverity.Warning;
                    break;
            }
            return message;
        }
        /// <summary>
        /// Returns the machine name when the given server is empty. Otherwise it returns the
        /// PrintServer property.
        /// </summary>
        string GetPrintServerAddress(string printServer)
        {
            if (string.IsNullOrEmpty(printServer))
            {
                return System.Environment.MachineName;
            }

            return PrintServer;
        }

        /// <summary>
        /// Builds the XMLScript document: one Command named after the action, holding one Print
        /// element with Format, optional PrintSetup, MediaHandling, record sets, named data sources
        /// and query prompts. It returns an empty string when Document is blank.
        /// </summary>
        string GenerateBTXMLString(Seagull.Repository.RepositoryFolder defaultDocumentFolder)
        {
            var xmlScript = new XElement("XMLScript",
                new XAttribute("Version", "2.0"),
                new XAttribute("Trusted", "true"));

            var command = new XElement("Command", new XAttribute("Name", DisplayName));
            xmlScript.Add(command);

            if (string.IsNullOrWhiteSpace(Document))
            {
                return string.Empty;
            }
            var pSetup = new XElement("Print");
            command.Add(pSetup);
            pSetup.SetAttributeValue("SaveAfterPrintCondition", SaveCondition);
            if (!string.IsNullOrEmpty(JobName))
            {
                pSetup.SetAttributeValue("JobName", JobName);
            }
            // The wait, timeout and Return* attributes are only written when the caller waits for
            // completion. Timeout also needs a non-zero PrintJobTimeout, so 0 means no Timeout
            // attribute.
            if (WaitForCompletion)
            {
                if (WaitForPrintJobToComplete)
                {
                    pSetup.SetAttributeValue("WaitForJobToComplete", "true");
                    if (PrintJobTimeout != 0)
                    {
                        pSetup.SetAttributeValue("Timeout", PrintJobTimeout);
                    }
                }
                pSetup.SetAttributeValue("ReturnPrintData", ReturnPrintData.ToString().ToLower());
                pSetup.SetAttributeValue("ReturnSummary", ReturnPrintSummary.ToString().ToLower());
                pSetup.SetAttributeValue("ReturnLabelData", ReturnLabelData.ToString().ToLower());
                pSetup.SetAttributeValue("ReturnChecksum", ReturnChecksum.ToString().ToLower());
            }
            // The Format element's text is the document path, rooted against the default folder
            // when needed, with mapped drive letters resolved to a UNC path. The booleans are
            // written as lowercase true or false.
            var format = new XElement("Format",
                Seagull.Repository.Helpers.MappedDriveResolver.ResolveToUNC(Path.ConvertToExistingRootedPath(Document, defaultDocumentFolder)),
                new XAttribute("CloseAtEndOfJob", CloseDocumentAfterPrint.ToString().ToLower()),
                new XAttribute("SaveAtEndOfJob", SaveAfterPrint.ToString().ToLower()),
                new XAttribute("RegenerateThumbnail", GenerateThumbnail.ToString().ToLower()));
            pSetup.Add(format);

            var setup = new XElement("PrintSetup");
            if (UseDatabase)
            {
                setup.Add(new XElement("UseDatabase", UseDatabase.ToString().ToLower()));
            }

            // A child is only written when its value parses and is in range. For example,
            // SerialNumbers "0" or "" adds no NumberSerializedLabels element, and
            // CopiesPerSerialNumber "-1" parses to -1 and is left out, while "3" gives
            // IdenticalCopiesOfLabel 3.
            int intValue = 0;
            if (Int32.TryParse(SerialNumbers, out intValue) && intValue > 0)
            {
                setup.Add(new XElement("NumberSerializedLabels", intValue));
            }
            if (Int32.TryParse(CopiesPerSerialNumber, out intValue) && intValue >= 0)
            {
                setup.Add(new XElement("IdenticalCopiesOfLabel", intValue));
            }
            if (!String.IsNullOrEmpty(Printer))
            {
                setup.Add(new XElement("Printer", Printer));
            }
            if (!String.IsNullOrEmpty(PaperTray))
            {
                setup.Add(new XElement("PaperTray", PaperTray));
            }

            if (!string.IsNullOrEmpty(RecordRange))
            {
                setup.Add(new XElement("RecordRange", RecordRange));
            }

            // All seven performance flags are written together, and only when at least one differs
            // from its default.
            if (!AreDefaultPerformanceSettings())
            {
                setup.Add(new XElement("Performance",
                    new XElement("AllowFormatCaching", AllowFormatCaching.ToString().ToLower()),
                    new XElement("AllowGraphicsCaching", AllowGraphicsCaching.ToString().ToLower()),
                    new XElement("AllowSerialization", AllowSerialization.ToString().ToLower()),
                    new XElement("AllowStaticGraphics", AllowStaticGraphics.ToString().ToLower()),
                    new XElement("AllowStaticObjects", AllowStaticObjects.ToString().ToLower()),
                    new XElement("AllowVariableDataOptimization", AllowVariableDataOptimization.ToString().ToLower()),
                    new XElement("WarnWhenUsingTrueTypeFonts", WarnWhenUsingTrueTypeFonts.ToString().ToLower())));
            }

            // An empty PrintSetup is never written.
            if (setup.HasElements)
            {
                pSetup.Add(setup);
            }

            if (ShouldSerializeMediaHandling())
            {
                var media = new XElement("MediaHandling");
                pSetup.Add(media);
                media.Add(new XElement("Action", MediaHandling.Action.ToUserString()));
                media.Add(new XElement("Occurrence", MediaHandling.Occurrence.ToUserString()));

                // DataItemType, DataItemName and IgnoreCase are written only for AfterDataChange,
                // and NumberLabels only for AfterNumberOfLabels. Other occurrences get just Action
                // and Occurrence.
                if (MediaHandling.Occurrence == MediaHandlingOccurrence.AfterDataChange)
                {
                    media.Add(new XElement("DataItemType", MediaHandling.DataItemType.ToUserString()));
                    media.Add(new XElement("DataItemName", MediaHandling.DataItemName));
                    media.Add(new XElement("IgnoreCase", MediaHandling.IgnoreCase.ToString().ToLower()));
                }
                else if (MediaHandling.Occurrence == MediaHandlingOccurrence.AfterNumberOfLabels)
                {
                    media.Add(new XElement("NumberLabels", MediaHandling.NumberLables));
                }
            }

            // Record sets are only included when UseDatabase is true. Named data sources and query
            // prompts are always added, and an empty sequence adds no elements.
            if (UseDatabase)
            {
                pSetup.Add(GetRecordsetsNode());
            }

            pSetup.Add(GetNamedDataSourcesNode());
            pSetup.Add(GetQueryPromptsNode());
            return xmlScript.ToString();
        }

        /// <summary>
        /// Lazily yields one RecordSet element per configured set, so the work runs when the
        /// sequence is added to the Print element. A variable-based set is written as a text file
        /// type whose TextData is the escaped _textData in a CDATA section.
        /// </summary>
        IEnumerable<XElement> GetRecordsetsNode()
        {
            if (ShouldSerializeRecordSets())
            {
                foreach (var rs in RecordSets)
                {
                    var rsNode = new XElement("RecordSet");

                    if (!string.IsNullOrEmpty(rs.Name))
                    {
                        rsNode.SetAttributeValue("Name", rs.Name);
                    }

                    if (rs.Type == RecordSetType.VariableName)
                    {
                        rsNode.SetAttributeValue("Type", RecordSetType.TextFile.ToUserString());
                    }
                    else
                    {
                        rsNode.SetAttributeValue("Type", rs.Type.ToUserString());
                    }

                    if (rs.ShouldSerializeAddIfNone())
                    {
                        rsNode.SetAttributeValue("AddIfNone", rs.AddIfNone.ToString().ToLower());
                    }

                    switch (rs.Type)
                    {
                        case RecordSetType.TextFile:
                            // Sets on the local or librarian file system are passed by file name.
                            // Any other file system has its file contents read now and sent inline
                            // as TextData.
                            if (rs.FileTarget.FileSystem is Seagull.Repository.FileTargets.LocalFileSystem || rs.FileTarget.FileSystem is Seagull.Repository.FileTargets.LibrarianFileSystem)
                            {
                                rsNode.Add(new XElement("FileName", rs.FileName));
                            }
                            else
                            {
                                rsNode.Add(new XElement("TextData", GetDatabaseData(rs.FileTarget)));
                            }
                            break;
                        case RecordSetType.SAPIDoc:
                            rsNode.Add(new XElement("FileName", rs.FileName));
                            break;
                        // ODBC and OLEDB sets always get UserId and Password elements.
                        // SQLStatement is only written when it is not empty. Record set types with
                        // no case here get only their attributes.
                        case RecordSetType.ODBC:
                        case RecordSetType.OLEDB:
                            rsNode.Add(new XElement("UserId", rs.UserId));
                            rsNode.Add(new XElement("Password", rs.Password));
                            if (!string.IsNullOrEmpty(rs.SQLStatement))
                            {
                                rsNode.Add(new XElement("SQLStatement", rs.SQLStatement));
                            }
                            break;
                        case RecordSetType.VariableName:
                            char[] charactersToEscape = new char[] { '\r', '\n', '\t' };
                            bool includeQuotes = true;
                            var preprocessed = CharacterAssistantConverter.EscapeControlChars(_textData, charactersToEscape, includeQuotes);
                            rsNode.Add(new XElement("TextData", new XCData(preprocessed)));
                            break;
                    }

                    yield return rsNode;
                }
            }
        }

        /// <summary>
        /// Reads the whole target file into memory and returns its text, escaped, as CDATA. A null
        /// or missing file throws FileNotFoundException naming the target path.
        /// </summary>
        XCData GetDatabaseData(Seagull.Repository.FileTargets.FileTarget targetDatabaseFile)
        {
            XCData textData = null;
            var dataFile = targetDatabaseFile.File;
            if (dataFile != null && dataFile.Exists())
            {
                //Even a small CSV or some other text file could be pretty large (1.2 mb) lets not make it uber large by adding an additional string copy
                //We COULD stream this using TextWriter - but the overhead for making a direct copy isn't so bad - just 1 extra read
                using (MemoryStream fileStream = new MemoryStream(dataFile.ReadAllBytes()))
                {
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        // Line feeds are removed before escaping, so for example "a,b\r\nc"
                        // becomes "a,b\rc". Only the carriage return is left to be escaped,
                        // together with tabs.
                        string fileData = reader.ReadToEnd().Replace("\n", "");
                        char[] charactersToEscape = new char[] { '\r', '\n', '\t' };
                        bool includeQuotes = true;
                        string preprocessed = CharacterAssistantConverter.EscapeControlChars(fileData, charactersToEscape, includeQuotes);
                        textData = new XCData(preprocessed);
                    }
                }
            }
            else
            {
                throw new System.IO.FileNotFoundException(string.Format(Resources.Msg_PrintAction_DatabaseNotFound, targetDatabaseFile.Path));
            }
            return textData;
        }

        /// <summary>
        /// Each entry becomes a NamedSubString element whose Name is the key and whose Value is the
        /// text with carriage returns, line feeds and tabs escaped.
        /// </summary>
        IEnumerable<XElement> GetNamedDataSourcesNode()
        {
            if (ShouldSerializeNamedDataSources())
            {
                foreach (var dataSource in NamedDataSources)
                {
                    char[] charactersToEscape = new char[] { '\r', '\n', '\t' };
                    bool includeQuotes = true;
                    string preprocessed = CharacterAssistantConverter.EscapeControlChars(dataSource.Value, charactersToEscape, includeQuotes);
                    yield return new XElement("NamedSubString",
                        new XAttribute("Name", dataSource.Key),
                        new XElement("Value", preprocessed));
                }
            }
        }

        /// <summary>
        /// The Name attribute is always written. Value, DefaultReply and UserPrompt are only added
        /// when they are not empty.
        /// </summary>
        IEnumerable<XElement> GetQueryPromptsNode()
        {
            if (ShouldSerializeQueryPrompts())
            {
                foreach (var query in QueryPrompts)
                {
                    var promptElement = new XElement("QueryPrompt", new XAttribute("Name", query.Name));
                    if (!string.IsNullOrEmpty(query.Value))
                    {
                        promptElement.Add(new XElement("Value", query.Value));
                    }

                    if (!string.IsNullOrEmpty(query.DefaultReply))
                    {
                        promptElement.Add(new XElement("DefaultReply", query.DefaultReply));
                    }

                    if (!string.IsNullOrEmpty(query.UserPrompt))
                    {
                        promptElement.Add(new XElement("UserPrompt", query.UserPrompt));
                    }
                    yield return promptElement;
                }
            }
        }

        /// <summary>
        /// True only when each of the seven flags equals the value InitializeProperties_PrintAction
        /// assigns, so the Performance element is left out of the script.
        /// </summary>
        bool AreDefaultPerformanceSettings()
        {
            return ( AllowStaticGraphics && AllowStaticObjects && AllowVariableDataOptimization && AllowSerialization && !AllowGraphicsCaching && !AllowFormatCaching && !WarnWhenUsingTrueTypeFonts);
        }
    }
}
