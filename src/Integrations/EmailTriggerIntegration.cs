/*
 * Polls a POP3 mailbox on a timer and runs this integration's actions for each message whose
 * subject matches a pattern: once per message, or once per attachment when attachments are the
 * content source. OnRun loops through the same steps each time. ConnectAndRetrieveMessages logs in
 * and fetches every message into _emailMessages. ProcessTrigger filters them, sets context
 * variables, saves the body or attachments to file targets, optionally forwards over SMTP, fires
 * the actions and marks each message deleted. QuitPop3Connection then commits those deletions
 * before the loop waits CheckInterval. While actions run, a background task keeps the session
 * alive with STAT commands over the one shared Pop3Client. Errors inside a poll become coded
 * EmailTriggerIntegrationExceptions collected in ErrorCodeList, and only an authentication failure
 * or cancellation escapes the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OpenPop.Mime;
using OpenPop.Mime.Header;
using OpenPop.Pop3;
using OpenPop.Pop3.Exceptions;
using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Extensions;
using Seagull.Framework.Threading;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Properties;
using Seagull.Integrations.Utilities;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// The EmailTrigger integration is a 'active' integration which checks the mailbox periodically.
    /// </summary>
    [Serializable]
    [XmlRoot("EmailTriggerIntegration")]
    public class EmailTriggerIntegration : Integration
    {
        #region Private Properties

        /// <summary>
        /// Settings object read during a run: this instance until OnRun, then the actionProperties
        /// object OnRun receives, so connection, filter and file settings come from whichever
        /// object was last assigned.
        /// </summary>
        private EmailTriggerIntegration _secureProperties;
        /// <summary>
        /// Error-code-to-message map, built on the first ThrowEmailTriggerIntegrationException call
        /// and reused afterwards.
        /// </summary>
        private Dictionary<EmailTriggerIntegrationErrorCode, string> _warningMessages;

        #endregion Private Properties

        #region Public Properties
        /// <summary>
        /// Sets every setting to the value named by its DefaultValue attribute; XmlSerializer omits
        /// values equal to that attribute when writing, so a property left out of the XML keeps the
        /// value set here and the two must match. TypeName is derived from Name, so Name must be
        /// assigned first.
        /// </summary>
        public void InitializeProperties_EmailTriggerIntegration()
        {
            MailSetup = new MailSetup();

            CheckInterval = 60000;
            Subject = "*";
            SubjectFilterType = FilterType.Wildcard;
            EnableSSL = false;
            EmailDetectionAction = EmailArrivalAction.Delete;
            ForwardTo = string.Empty;
            ContentSource = MailContentSource.Body;
            AttachmentFolder = null;
            BodyFile = null;
            BodyFileEncoding = ActionTextEncoding.UnicodeUTF8;
            AttachmentInputEncoding = ActionTextEncoding.UnicodeUTF8;
            OverwriteFileOperation = OverwriteFileOperation.Replace;
            UseEmailContentEncoding = false;

            Name = Resources.DefaultValue_EmailTriggerIntegration_Name;
            TypeName = MakeIntegrationTypeName(this.Name);
        }

        /// <summary>
        /// Milliseconds OnRun waits between polls, since WaitInterval hands it to WaitOne; the
        /// default 60000 is one minute and OnValidate rejects anything below 20.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(60000)]
        public int CheckInterval { get; set; }

        /// <summary>
        /// Pattern compared with each message subject by GetMatchedMessages; OnRunValidate
        /// substitutes variables into it at run start and rejects an empty result.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue("*")]
        public string Subject { get; set; }

        /// <summary>
        /// Only RegularExpression changes matching: ProcessTrigger passes true to
        /// GetMatchedMessages just for that value.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(FilterType.Wildcard)]
        public FilterType SubjectFilterType { get; set; }

        /// <summary>
        /// Connect to POP3 server securely using SSL.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool EnableSSL { get; set; }

        /// <summary>
        /// Always false, so XmlSerializer never writes EnableSSL; a value read from XML still
        /// reaches MailSetup through InitializeObjectFields.
        /// </summary>
        public bool ShouldSerializeEnableSSL()
        {
            return false;
        }

        /// <summary>
        /// ProcessTrigger deletes every processed message whatever this holds; ForwardAndDelete
        /// additionally forwards each message to ForwardTo before its actions run.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(EmailArrivalAction.Delete)]
        public EmailArrivalAction EmailDetectionAction { get; set; }

        /// <summary>
        /// One or more addresses parsed by EmailAddress.ExtractAddresses; OnValidate requires it
        /// only for ForwardAndDelete.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlAttribute]
        public string ForwardTo { get; set; }

        /// <summary>
        /// POP3 and SMTP connection settings; the POP3 part is used by every poll, the SMTP part
        /// only for forwarding and test sends.
        /// </summary>
        [XmlElement]
        public MailSetup MailSetup { get; set; }

        /// <summary>
        /// Chooses ProcessTrigger's branch: Attachments fires actions once per attachment, anything
        /// else fires once per message with the body as event data.
        /// </summary>
        [XmlElement]
        [System.ComponentModel.DefaultValue(MailContentSource.Body)]
        public MailContentSource ContentSource { get; set; }

        /// <summary>
        /// Folder for saved attachments in Attachments mode; a null or blank path means attachments
        /// still feed variables and actions but are not saved.
        /// </summary>
        [XmlElement]
        [System.ComponentModel.DefaultValue(null)]
        public FolderTarget AttachmentFolder { get; set; }

        /// <summary>
        /// Target for the message body in Body mode; when set, all attachments are also saved into
        /// its folder.
        /// </summary>
        [System.ComponentModel.DefaultValue(null)]
        [XmlElement]
        public FileTarget BodyFile { get; set; }

        /// <summary>
        /// Binary writes the message's raw Body bytes; any other value re-encodes the decoded
        /// EmailBody text. OnValidate checks that it converts to a System.Text.Encoding.
        /// </summary>
        [System.ComponentModel.DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        [XmlAttribute]
        public ActionTextEncoding BodyFileEncoding { get; set; }

        /// <summary>
        /// Encoding used to decode attachments into EventData in Attachments mode unless
        /// UseEmailContentEncoding is set; Binary skips decoding entirely.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        public ActionTextEncoding AttachmentInputEncoding { get; set; }

        /// <summary>
        /// Passed to FileUtility.SaveDataToFile for every save; with Replace, run-start validation
        /// also requires an existing body file to be writable.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(OverwriteFileOperation.Replace)]
        public OverwriteFileOperation OverwriteFileOperation { get; set; }

        /// <summary>
        /// When true, attachments are decoded with the message body's own encoding instead of
        /// AttachmentInputEncoding.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool UseEmailContentEncoding { get; set; }

        /// <summary>
        /// Number of messages fetched by the latest retrieval, since ConnectAndRetrieveMessages
        /// clears the list before fetching.
        /// </summary>
        [XmlIgnore]
        internal int TotalTransactedMessages { get { return _emailMessages.Count; } }
        #endregion Public Properties

        #region Internal Properties

        /// <summary>
        /// Milliseconds between keep-alive STAT commands sent while a message's actions run.
        /// </summary>
        internal int KeepConnectionInterval = 10000;

        [XmlIgnore]
        internal EmailTriggerIntegrationErrorCodeList ErrorCodeList { get { return _errorCodeList; } }

        [XmlIgnore]
        internal TriggerMailMessageList EmailMessages { get { return _emailMessages; } }

        #endregion Internal Properties

        #region Private Fields
        /// <summary>
        /// Delay in milliseconds between SMTP send attempts in SendEmail.
        /// </summary>
        private static readonly int RetrySmtpInterval = 2000;
        /// <summary>
        /// Delay in milliseconds before the next poll after a failed one.
        /// </summary>
        private static readonly int PollingMailBoxInterval = 2000;
        /// <summary>
        /// Total attempts FaultToleranceConversation makes on server errors: with 3, the first two
        /// failures are retried and the third is rethrown.
        /// </summary>
        private static readonly int RetryPop3Command = 3;
        /// <summary>
        /// SendEmail retries while its counter is at most this value, so 5 gives six retries and
        /// seven sends in all.
        /// </summary>
        internal static readonly int RetrySmtpSend = 5;

        /// <summary>
        /// Codes of errors met during the current run; cleared at the start of OnRun.
        /// </summary>
        private EmailTriggerIntegrationErrorCodeList _errorCodeList = new EmailTriggerIntegrationErrorCodeList();
        /// <summary>
        /// Messages fetched by the latest retrieval, highest message number first.
        /// </summary>
        private TriggerMailMessageList _emailMessages = new TriggerMailMessageList();
        /// <summary>
        /// Messages marked with DELE in a session that has not yet ended with a successful QUIT;
        /// RemoveDeletedMessages uses it so they are not processed twice.
        /// </summary>
        private TriggerMailMessageList _toBeDeletedMessages = new TriggerMailMessageList();
        /// <summary>
        /// Single POP3 client shared by the poll loop, the keep-alive task and the test methods, so
        /// commands on it must not overlap.
        /// </summary>
        protected readonly Pop3Client _pop3Client = new Pop3Client();
        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Pointing _secureProperties at this instance lets the Test methods run with the object's
        /// own settings before any OnRun.
        /// </summary>
        public EmailTriggerIntegration()
        {
            InitializeProperties_EmailTriggerIntegration();
            _secureProperties = this;
        }
        #endregion Constructors

        #region Private Properties
        /// <summary>
        /// MailSetup.Timeout with a floor of 2000 ms: a Timeout of 500 gives 2000, while 5000 stays
        /// 5000. Used for each conversation, for the connect call and for waits on the keep-alive
        /// task.
        /// </summary>
        [XmlIgnore]
        private int ConversationTimeout
        {
            get
            {
                if (_secureProperties.MailSetup.Timeout < 2000)
                    return 2000;
                else
                    return _secureProperties.MailSetup.Timeout;
            }
        }

        /// <summary>
        /// Number of polls started, incremented at the top of each OnRun iteration.
        /// </summary>
        [XmlIgnore]
        internal int OnRunLoopCount { get; set; }
        #endregion Private Properties

        #region Overridden Methods

        /// <summary>
        /// Checks configuration without connecting, in a fixed order, so the first broken setting
        /// is the one reported. SMTP checks run only for ForwardAndDelete, since forwarding is the
        /// only sending during a run.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Minimum CheckInterval in milliseconds: 19 fails, 20 passes.
            var emailTriggerMinInterval = 20;
            if (CheckInterval < emailTriggerMinInterval)
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidCheckInterval, DisplayName, emailTriggerMinInterval);

            if (string.IsNullOrEmpty(Subject))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidSubject, DisplayName);

            if (string.IsNullOrWhiteSpace(MailSetup.Pop3.MailServer))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_Pop3Server, DisplayName);

            if (string.IsNullOrWhiteSpace(MailSetup.Pop3.EmailAddress))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyAddress_Pop3EmailAddress, DisplayName);

            // IPEndPoint bounds are 0 and 65535, so a port of 70000 or -1 is rejected.
            if (MailSetup.Pop3.IncomingPort < IPEndPoint.MinPort || MailSetup.Pop3.IncomingPort > IPEndPoint.MaxPort)
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidPop3Port, DisplayName, MailSetup.Pop3.IncomingPort, IPEndPoint.MinPort, IPEndPoint.MaxPort);

            // Parsed here only to turn a FormatException into a configuration error, then parsed
            // again below to count addresses; a list of two valid addresses passes this check but
            // fails the next.
            try { EmailAddress.ExtractAddresses(MailSetup.Pop3.EmailAddress); }
            catch (FormatException ex)
            { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidEmailFormat_Pop3EmailAddress, DisplayName, ex.Message); }

            if (EmailAddress.ExtractAddresses(MailSetup.Pop3.EmailAddress).Count > 1)
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_MoreThanOnePop3EmailAddress, DisplayName);

            if (string.IsNullOrWhiteSpace(MailSetup.Pop3.UserName))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_Pop3Username, DisplayName);

            // Only emptiness is tested here; a password made of spaces is accepted.
            if (string.IsNullOrEmpty(MailSetup.Pop3.Password.Value))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_Pop3Password, DisplayName);

            if (EmailDetectionAction == EmailArrivalAction.ForwardAndDelete)
            {
                if (string.IsNullOrWhiteSpace(ForwardTo))
                    throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyAddress_ForwardTo, DisplayName);

                try { EmailAddress.ExtractAddresses(ForwardTo); }
                catch (FormatException ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidEmailFormat_ForwardTo, DisplayName, ex.Message); }

                if (string.IsNullOrWhiteSpace(MailSetup.Smtp.MailServer))
                    throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_SmtpServer, DisplayName);

                // The SMTP sender is optional; when blank, forwarded messages keep whatever From
                // the converted original carries.
                if (!string.IsNullOrWhiteSpace(MailSetup.Smtp.EmailAddressFrom))
                {
                    try { EmailAddress.ExtractAddresses(MailSetup.Smtp.EmailAddressFrom); }
                    catch (FormatException ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidEmailFormat_SmtpMailFrom, DisplayName, ex.Message); }

                    if (EmailAddress.ExtractAddresses(MailSetup.Smtp.EmailAddressFrom).Count > 1)
                        throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_MoreThanOneSMTPEmailAddressFrom, DisplayName);
                }

                if (MailSetup.Smtp.OutgoingPort < IPEndPoint.MinPort || MailSetup.Smtp.OutgoingPort > IPEndPoint.MaxPort)
                    throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidSmtpPort, DisplayName, MailSetup.Smtp.OutgoingPort, IPEndPoint.MinPort, IPEndPoint.MaxPort);

                // With UsePop3Setting the POP3 credentials stand in, so SMTP user name and
                // password are required only when it is off.
                if (MailSetup.Smtp.RequireAuthentication)
                {
                    if (!MailSetup.Smtp.UsePop3Setting && string.IsNullOrEmpty(MailSetup.Smtp.UserName))
                        throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_SmtpUsername, DisplayName);

                    if (!MailSetup.Smtp.UsePop3Setting && string.IsNullOrEmpty(MailSetup.Smtp.Password.Value))
                        throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyString_SmtpPassword, DisplayName);
                }
            }

            // Converting the encoding now surfaces an invalid code page before the first save.
            try { BodyFileEncoding.ToSystemTextEncoding(); }
            catch (Exception ex)
            { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidCodePage, DisplayName, BodyFileEncoding, ex.Message); }
        }

        /// <summary>
        /// Runs polls until KeepRunning turns false: each poll connects, fetches, processes matches
        /// and quits, then waits CheckInterval. Errors within a poll are logged and the next poll
        /// follows after PollingMailBoxInterval, except authentication failure and cancellation,
        /// which end the run.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Validation and variable substitution happen once per run, before the first
            // connection, and write the substituted values back into actionProperties.
            OnRunValidate(actionContext, (EmailTriggerIntegration)actionProperties, CancelToken);
            _secureProperties = (actionProperties as EmailTriggerIntegration);
            _errorCodeList.Clear();

            while (KeepRunning)
            {
                // Cloning per poll gives every poll a fresh copy of the incoming variables; within
                // a poll the clone is shared by all matched messages.
                ActionContext thisActionContext = actionContext.Clone();
                ThrowIfCanceled();
                OnRunLoopCount++;

                try
                {
                    ConnectAndRetrieveMessages();
                    ProcessTrigger(thisActionContext);
                    // QUIT must come before dropping the stream, because the server removes
                    // DELE-marked messages only when the session ends with QUIT.
                    QuitPop3Connection();
                    DisconnectTcpStream();

                    // Checked again so a stop requested during processing does not sit through a
                    // full CheckInterval.
                    if (KeepRunning) WaitInterval(_secureProperties.CheckInterval);
                }
                catch (Exception ex)
                {
                    // Dropping the stream without QUIT leaves this session's deletions
                    // uncommitted; they stay in _toBeDeletedMessages for the next poll.
                    DisconnectTcpStream();

                    if (ex is EmailTriggerIntegrationException)
                    {
                        EmailTriggerIntegrationErrorCode errorCode = ((ex as EmailTriggerIntegrationException).ErrorCode);
                        _errorCodeList.Add(errorCode);
                        // Rethrown to end the run; every other coded error is logged below and
                        // polling continues.
                        if (errorCode == EmailTriggerIntegrationErrorCode.Pop3AuthenticationFailed)
                        {
                            throw;
                        }
                        else
                            WriteMessage(thisActionContext, ActionMessageLevel.Error, ex.Message);
                    }
                    else if (ex is OperationCanceledException)
                    {
                        throw;
                    }
                    else
                    {
                        WriteMessage(thisActionContext, ActionMessageLevel.Error, Resources.Msg_EmailTriggerIntegration_Unknown, DisplayName, ex.FlattenMessage());
                    }

                    // Short 2000 ms delay so a failing server is tried again soon instead of after
                    // CheckInterval.
                    if (KeepRunning) WaitInterval(PollingMailBoxInterval);
                }

            }

            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Describes the variables an email trigger provides, with placeholder sample values, for
        /// use before any real message arrives; the email and file entries are added only when
        /// includeRuntimeVariables is true.
        /// </summary>
        public override List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
        {
            List<VariableInfo> variableInfoList = base.GetBuiltInVariableInfoList(includeRuntimeVariables);

            if (includeRuntimeVariables)
            {
                // Email attributes
                variableInfoList.AddRange(GetBuiltInEventDataVariableInfoList(ContentData.ContentDataType));
                variableInfoList.Add(new VariableInfo("EmailBody", typeof(string), "Body"));
                variableInfoList.Add(new VariableInfo("EmailSubject", typeof(string), "Subject"));
                variableInfoList.Add(new VariableInfo("CurrentEmailAttachmentName", typeof(string), "AttachmentName.dat"));

                variableInfoList.Add(new VariableInfo("EmailFrom", typeof(string), "sample@example.com"));
                variableInfoList.Add(new VariableInfo("EmailTo", typeof(string), "sample@example.com"));
                variableInfoList.Add(new VariableInfo("EmailCC", typeof(string), "sample@example.com"));
                variableInfoList.Add(new VariableInfo("EmailBCC", typeof(string), "sample@example.com"));
                variableInfoList.Add(new VariableInfo("EmailSender", typeof(string), "sample@example.com"));
                variableInfoList.Add(new VariableInfo("EmailContentDescription", typeof(string), "Description"));
                variableInfoList.Add(new VariableInfo("EmailContentLocation", typeof(string), "http://www.sample.com/images/ietflogo.gif"));
                variableInfoList.Add(new VariableInfo("EmailContentType", typeof(string), string.Empty));
                variableInfoList.Add(new VariableInfo("EmailImportance", typeof(System.Net.Mail.MailPriority)));
                variableInfoList.Add(new VariableInfo("EmailDateReceived", typeof(string), DateTime.Now.ToShortDateString()));
                variableInfoList.Add(new VariableInfo("EmailDateSent", typeof(string), DateTime.Now.ToShortDateString()));
                variableInfoList.Add(new VariableInfo("EmailMimeVersion", typeof(string), "1.0"));
                variableInfoList.Add(new VariableInfo("EmailReplyTo", typeof(string), "sample@example.com"));

                // File attributes
                string path = @"c:\NewFolder\EventData.dat";
                // The sample path yields FileName EventData.dat and FileNameWithoutExtension
                // EventData.
                variableInfoList.Add(new VariableInfo("FileName", typeof(string), Path.GetFileName(path)));
                variableInfoList.Add(new VariableInfo("FileNameWithoutExtension", typeof(string), Path.GetFileNameWithoutExtension(path)));
                variableInfoList.Add(new VariableInfo("FilePath", typeof(string), path));
                variableInfoList.Add(new VariableInfo("FileFolder", typeof(string), Seagull.Repository.Path.AppendDirectorySeparator(Seagull.Repository.Path.GetDirectory(path))));
                variableInfoList.Add(new VariableInfo("FileStorageSite", typeof(Seagull.Repository.FileTargets.FileSystem)));
            }

            return variableInfoList;
        }

        /// <summary>
        /// Propagates the top-level EnableSSL flag to both the POP3 and SMTP settings; a false
        /// value leaves their own flags unchanged.
        /// </summary>
        internal override void InitializeObjectFields()
        {
            base.InitializeObjectFields();
            if (EnableSSL)
            {
                MailSetup.Pop3.EnableSSL = true;
                MailSetup.Smtp.EnableSSL = true;
            }
        }
        #endregion overriden methods

        #region Public Methods

        /// <summary>
        /// Sends a copy of the received message to addresses only, clearing the original To, CC and
        /// BCC so none of the original recipients get it again. An empty list sends nothing. A
        /// failure after retries is logged and recorded as SendEmailFailure instead of thrown, so
        /// the message is still processed and deleted; cancellation still propagates.
        /// </summary>
        internal virtual void ForwardEmail(TriggerMailMessage received, MailAddressCollection addresses, string from, ActionContext actionContext)
        {
            if (addresses.Count == 0)
                return;

            MailMessage message = received.MimeMessage.ToMailMessage();
            message.To.Clear();
            message.CC.Clear();
            message.Bcc.Clear();
            foreach (MailAddress item in addresses)
                message.To.Add(item);

            // A blank from keeps the sender carried by the converted original message.
            if (!string.IsNullOrWhiteSpace(from))
                EmailAddress.SetFromAddress(message, from, true);

            try { SendEmail(message, true); }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_EmailTriggerIntegration_SmtpSendFailed, RetrySmtpSend, DisplayName, _secureProperties.MailSetup.Smtp.MailServer, ex.FlattenMessage());
                    _errorCodeList.Add(EmailTriggerIntegrationErrorCode.SendEmailFailure);
                }
            }
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reads folderTarget.Folder just to surface an invalid path, then checks writability;
        /// every failure except cancellation becomes an InvalidIntegrationActionException naming
        /// the path.
        /// </summary>
        private void ValidateWritableRepositoryFolder(FolderTarget folderTarget, string displayName, CancellationToken cancelToken)
        {
            try { var f = folderTarget.Folder; }
            catch (Exception ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidFilePath, displayName, folderTarget.Path, ex.Message); }

            try
            {
                SaveFileUtility.ValidateWritable(folderTarget, cancelToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (InvalidIntegrationActionException ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_UnwritableFolderTarget, displayName, folderTarget.Path, ex.Message); }
            catch (Exception ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidFilePath, displayName, folderTarget.Path, ex.Message); }
        }

        /// <summary>
        /// Rejects a path with no file name part, then checks that the target can be written: an
        /// existing file is checked only under Replace, while the parent folder is checked in every
        /// case.
        /// </summary>
        private void ValidateWritableRepositoryFile(FileTarget fileTarget, OverwriteFileOperation overwriteOperation, string displayName, CancellationToken cancelToken)
        {
            if (fileTarget.CancelToken == CancellationToken.None)
                fileTarget.CancelToken = CancellationToken.None;
            if (Seagull.Repository.Path.GetFileName(fileTarget.Path) == string.Empty)
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_EmptyFileName, displayName);

            try { var f = fileTarget.File; }
            catch (Exception ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidFilePath, displayName, fileTarget.Path, ex.Message); }

            try
            {
                if (overwriteOperation == OverwriteFileOperation.Replace)
                    if (fileTarget.Exists) SaveFileUtility.ValidateWritable(fileTarget, cancelToken);
                SaveFileUtility.ValidateParentFolderWritable(fileTarget, cancelToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (InvalidIntegrationActionException ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_UnwritableFileTarget, displayName, fileTarget.Path, ex.Message); }
            catch (Exception ex) { throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidFilePath, displayName, fileTarget.Path, ex.Message); }
        }

        /// <summary>
        /// Builds a target in folder for an attachment name, or returns null when there is no
        /// folder or no usable name. Path.GetFileName drops any directory part, so a name
        /// containing a path lands directly in folder. Names made only of dots and spaces, such as
        /// "..", return null. Any exception also gives null, and SaveDataToFile skips null targets.
        /// </summary>
        private static FileTarget GetFilePathAttachment(FolderTarget folder, string fileName, CancellationToken token)
        {
            if (FolderTarget.IsPathNullOrWhiteSpace(folder))
                return null;

            try
            {
                string name = Path.GetFileName(fileName);
                if (string.IsNullOrEmpty(name) || name.Trim(' ', '.').Length == 0)
                    return null;

                return new FileTarget
                {
                    Path = Seagull.Repository.Path.Combine(folder.Path, name),
                    FileSystem = folder.FileSystem,
                    CancelToken = token
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves variables in Subject and in the active file target, then checks that the target
        /// is writable before polling starts. Only the target that matters for ContentSource is
        /// checked: the body file in Body mode, the attachment folder in Attachments mode. Paths
        /// are substituted only while they still hold unresolved variables, and the results
        /// overwrite properties.
        /// </summary>
        private void OnRunValidate(ActionContext actionContext, EmailTriggerIntegration properties, CancellationToken cancelToken)
        {
            properties.Subject = actionContext.Variables.Substitute(properties.Subject);
            if (string.IsNullOrEmpty(properties.Subject))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_InvalidSubject, DisplayName);

            if (!FileTarget.IsPathNullOrWhiteSpace(properties.BodyFile) && ContentSource == MailContentSource.Body)
            {
                // Giving the target the run's token lets its checks and saves be cancelled along
                // with the integration.
                properties.BodyFile.CancelToken = cancelToken;
                if (DynamicConcurrentDictionary.HasUnresolvedVariables(properties.BodyFile.Path))
                    properties.BodyFile.Path = actionContext.Variables.SubstituteTwice(properties.BodyFile.Path);

                ValidateWritableRepositoryFile(properties.BodyFile, properties.OverwriteFileOperation, DisplayName, cancelToken);
            }

            if (!FolderTarget.IsPathNullOrWhiteSpace(properties.AttachmentFolder) && ContentSource == MailContentSource.Attachments)
            {
                properties.AttachmentFolder.CancelToken = cancelToken;
                if (DynamicConcurrentDictionary.HasUnresolvedVariables(properties.AttachmentFolder.Path))
                    properties.AttachmentFolder.Path = actionContext.Variables.SubstituteTwice(properties.AttachmentFolder.Path);

                ValidateWritableRepositoryFolder(properties.AttachmentFolder, DisplayName, cancelToken);
            }
        }

        /// <summary>
        /// Runs one POP3 exchange through CancellableAction with the given token and
        /// ConversationTimeout; the callback calls CancelProcess on the shared client, giving
        /// CancellableAction a way to break a blocked call.
        /// </summary>
        private void Conversation(Action method, CancellationToken cancelToken)
        {
            CancellableAction.Run(method, () =>
            {
                _pop3Client.CancelProcess();
            }, cancelToken, ConversationTimeout, -1);
        }

        /// <summary>
        /// Retries a conversation only when the server raises PopServerException, up to
        /// RetryPop3Command attempts; any other exception, timeouts included, passes straight
        /// through. Cancellation is checked before every attempt.
        /// </summary>
        private void FaultToleranceConversation(Action action)
        {
            int retryCount = 0;

            while (true)
            {
                ThrowIfCanceled();
                try
                {
                    Conversation(action, CancelToken);
                    break;
                }
                catch (PopServerException) //Unable to connect
                {
                    retryCount++;
                    if (retryCount < RetryPop3Command)
                        continue;
                    else
                        throw;
                }
            }
        }

        /// <summary>
        /// Background loop that keeps the session alive during long action runs. It sends STAT,
        /// then waits up to interval for completionEvent or cancellation, and on timeout sends STAT
        /// again. With interval 10000 and actions taking 25 s, STAT goes out at about 0, 10 and 20
        /// s. A server error after retries becomes Pop3ConnectionKickOff, which WaitTplTask
        /// rethrows on the poll thread.
        /// </summary>
        private void KeepPop3Connection(int interval, WaitHandle completionEvent)
        {
            Action sendKeepAliveRequest = null;
            while (true)
            {
                ThrowIfCanceled();
                try
                {
                    // The delegate is built once and reused on every pass.
                    if (sendKeepAliveRequest == null)
                    {
                        sendKeepAliveRequest = () =>
                        {
                            // ResetServerState is useless here, stat command keep the log in state.
                            _pop3Client.SendCommand(Pop3Command.State);
                        };
                    }

                    FaultToleranceConversation(sendKeepAliveRequest);

                    // WaitAny returns the index of a signalled handle, or WaitTimeout when
                    // interval elapses first.
                    var waitIndex = WaitHandle.WaitAny(new[] { completionEvent, CancelToken.WaitHandle }, interval);
                    //Task completed or canceled
                    if (waitIndex != WaitHandle.WaitTimeout)
                        break;
                }
                catch (PopServerException ex) // Pop server kick off connection;Connection limit;
                {
                    ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3ConnectionKickOff, ex);
                }
            }
        }

        /// <summary>
        /// Always throws an EmailTriggerIntegrationException carrying errorCode, the matching
        /// message and ex as inner exception. Messages are formatted once, with the settings
        /// current at the first call, so later changes to Timeout or server name are not reflected.
        /// Only the seven codes registered here may be passed; any other would make the dictionary
        /// lookup throw KeyNotFoundException.
        /// </summary>
        private void ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode errorCode, Exception ex)
        {
            if (_warningMessages == null)
            {
                _warningMessages = new Dictionary<EmailTriggerIntegrationErrorCode, string>();
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3ConnectingToServerTimeout, string.Format(Resources.Msg_EmailTriggerIntegration_Pop3ConnectingToServerTimeout, _secureProperties.MailSetup.Timeout, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3ConnectionError, string.Format(Resources.Msg_EmailTriggerIntegration_Pop3ConnectError, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3AuthenticationFailed, string.Format(Resources.Msg_EmailTriggerIntegration_AuthenticationFailed, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.RetrieveMessagesFailed, string.Format(Resources.Msg_EmailTriggerIntegration_RetrieveMessagesFailed, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3DeleteMailFailed, string.Format(Resources.Msg_EmailTriggerIntegration_Pop3DeleteMessageFailed, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3UpdateStateFailed, string.Format(Resources.Msg_EmailTriggerIntegration_UpdateStateFailed, DisplayName));
                _warningMessages.Add(EmailTriggerIntegrationErrorCode.Pop3ConnectionKickOff, string.Format(Resources.Msg_EmailTriggerIntegration_Pop3ConnectionKickedOff, DisplayName, _secureProperties.MailSetup.Pop3.MailServer));
            }

            throw new EmailTriggerIntegrationException(errorCode, _warningMessages[errorCode], ex);
        }

        /// <summary>
        /// Returns the candidates not already marked in an uncommitted session. Those that were
        /// marked get DELE again, since marks are lost when a session ends without QUIT. Matching
        /// uses BodyBoundary rather than message number, because numbers can change between
        /// sessions.
        /// </summary>
        TriggerMailMessageList RemoveDeletedMessages(TriggerMailMessageList candidateMessages)
        {
            TriggerMailMessageList messages = new TriggerMailMessageList();

            foreach (var candidate in candidateMessages)
            {
                TriggerMailMessage deleted = _toBeDeletedMessages.Find(
                    toBeDeleted => candidate.BodyBoundary == toBeDeleted.BodyBoundary);
                if (deleted == null)
                {
                    messages.Add(candidate);
                }
                else
                    DeleteTriggerMessage(candidate);
            }

            return messages;
        }

        /// <summary>
        /// Copies header fields into email variables, skipping empty ones, so a missing field
        /// leaves whatever the context already holds; within one poll that can be a value from an
        /// earlier message. EventDate uses month/day/year and EventTime a 24-hour clock; importance
        /// and date sent are always written.
        /// </summary>
        private void SetEmailTriggerVariables(ActionContext actionContext, string emailBody, MessageHeader header)
        {
            actionContext.Variables["EventDate"] = DateTime.Now.ToString("M/d/yyyy");
            actionContext.Variables["EventTime"] = DateTime.Now.ToString("H:mm:ss");

            if (!string.IsNullOrEmpty(emailBody))
                actionContext.Variables["EmailBody"] = emailBody;

            if (header != null)
            {
                if (!string.IsNullOrEmpty(header.Subject))
                    actionContext.Variables["EmailSubject"] = header.Subject;

                if (header.From != null && !string.IsNullOrWhiteSpace(header.From.Address))
                    actionContext.Variables["EmailFrom"] = header.From.Address;

                if (header.To != null && header.To.Count > 0)
                    actionContext.Variables["EmailTo"] = EmailAddress.ConvertMailAddressListToString(header.To);

                if (header.Cc != null && header.Cc.Count > 0)
                    actionContext.Variables["EmailCC"] = EmailAddress.ConvertMailAddressListToString(header.Cc);

                if (header.Bcc != null && header.Bcc.Count > 0)
                    actionContext.Variables["EmailBCC"] = EmailAddress.ConvertMailAddressListToString(header.Bcc);

                if (header.Sender != null && !string.IsNullOrWhiteSpace(header.Sender.Address))
                    actionContext.Variables["EmailSender"] = header.Sender.Address;

                if (!string.IsNullOrEmpty(header.ContentDescription))
                    actionContext.Variables["EmailContentDescription"] = header.ContentDescription;

                if (!string.IsNullOrEmpty(header.ContentLocation))
                    actionContext.Variables["EmailContentLocation"] = header.ContentLocation;

                if (header.ContentType != null)
                    actionContext.Variables["EmailContentType"] = header.ContentType.ToString();

                actionContext.Variables["EmailImportance"] = header.Importance;

                // Only the first Received entry supplies the received date.
                if (header.Received != null && header.Received.Count != 0)
                    actionContext.Variables["EmailDateReceived"] = header.Received[0].Date.ToShortDateString();

                actionContext.Variables["EmailDateSent"] = header.DateSent.ToShortDateString();

                if (!string.IsNullOrEmpty(header.MimeVersion))
                    actionContext.Variables["EmailMimeVersion"] = header.MimeVersion;

                if (header.ReplyToList != null && header.ReplyToList.Count > 0)
                    actionContext.Variables["EmailReplyTo"] = EmailAddress.ConvertMailAddressListToString(header.ReplyToList);
            }
        }

        private void SetAttachmentVariables(ActionContext actionContext, MessagePart attachment)
        {
            if (attachment != null && !string.IsNullOrEmpty(attachment.FileName))
                actionContext.Variables["CurrentEmailAttachmentName"] = attachment.FileName;
        }

        /// <summary>
        /// Parses the text through ContentData under the EventData prefix and keeps the unparsed
        /// text in InitialEventData; an empty body sets nothing.
        /// </summary>
        private void SetEventDataVariables(ActionContext actionContext, string emailBody)
        {
            if (!string.IsNullOrEmpty(emailBody))
            {
                _secureProperties.ContentData.SaveToVariables(emailBody, actionContext.Variables, "EventData");
                actionContext.Variables["InitialEventData"] = emailBody;
            }
        }

        /// <summary>
        /// Binary puts the raw attachment bytes into EventData without parsing; otherwise the bytes
        /// are decoded with attachmentInputEncoding and handled like body text.
        /// </summary>
        private void SetEventDataVariables(ActionContext actionContext, MessagePart attachment, Encoding attachmentInputEncoding)
        {
            if (AttachmentInputEncoding == ActionTextEncoding.Binary)
            {
                actionContext.Variables["EventData"] = attachment.Body;
            }
            else
            {
                SetEventDataVariables(actionContext, attachment.GetBodyAsText(attachmentInputEncoding));
            }
        }

        /// <summary>
        /// Set relevant variables with fileTarget.
        /// </summary>
        private void SetFilePathVariables(ActionContext actionContext, FileTarget fileTarget)
        {
            if (FileTarget.IsPathNullOrWhiteSpace(fileTarget))
                return;

            actionContext.Variables["FileName"] = Seagull.Repository.Path.GetFileName(fileTarget.Path);
            actionContext.Variables["FileNameWithoutExtension"] = Path.GetFileNameWithoutExtension(fileTarget.Path);
            actionContext.Variables["FilePath"] = fileTarget.Path;
            actionContext.Variables["FileFolder"] = Seagull.Repository.Path.GetDirectory(fileTarget.Path);
            actionContext.Variables["FileStorageSite"] = fileTarget.FileSystem;
        }

        /// <summary>
        /// Writes data to file through FileUtility with the configured overwrite rule; a null or
        /// blank target is skipped. Save errors are logged and recorded as SaveFileFailure but not
        /// thrown, so actions still fire; only cancellation propagates.
        /// </summary>
        private void SaveDataToFile(byte[] data, FileTarget file, ActionContext actionContext)
        {
            if (FileTarget.IsPathNullOrWhiteSpace(file))
                return;

            try
            {
                FileUtility.SaveDataToFile(data, file, _secureProperties.OverwriteFileOperation, actionContext, CancelToken);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_EmailTriggerIntegration_SaveFileError, file.Path, DisplayName, ex.FlattenMessage());
                    _errorCodeList.Add(EmailTriggerIntegrationErrorCode.SaveFileFailure);
                }
            }
        }


        /// <summary>
        /// Sleeps up to interval ms but wakes as soon as the run is cancelled; it does not throw,
        /// so callers check KeepRunning or ThrowIfCanceled afterwards.
        /// </summary>
        private void WaitInterval(int interval)
        {
            CancelToken.WaitHandle.WaitOne(interval);
        }

        /// <summary>
        /// The trigger is counted in every case, as succeeded only when RunActions returned and
        /// reported RunSuccessfully; an exception counts as a failed run and is rethrown.
        /// </summary>
        private void FireActions(ActionContext actionContext)
        {
            bool runSucceeded = false;

            try
            {
                RunActions(actionContext);
                runSucceeded = Actions.RunSuccessfully;
            }
            catch
            {
                runSucceeded = false;
                throw;
            }
            finally
            {
                // Only count sucessfully finished actions
                IncreaseTriggerCount(runSucceeded);
            }
        }

        /// <summary>
        /// Handles every matched message of the current fetch. For each it optionally forwards,
        /// keeps the session alive in the background while actions run, fires the actions, then
        /// marks the message for deletion. Recording it in _toBeDeletedMessages before DELE lets a
        /// later poll delete it again if this session never reaches QUIT.
        /// </summary>
        private void ProcessTrigger(ActionContext actionContext)
        {
            // Subject filtering comes first; then messages already processed in an uncommitted
            // session are dropped and deleted again.
            TriggerMailMessageList emailMessages = RemoveDeletedMessages(
                _emailMessages.GetMatchedMessages(_secureProperties.Subject,
                    _secureProperties.SubjectFilterType == FilterType.RegularExpression));

            foreach (TriggerMailMessage message in emailMessages)
            {

                ThrowIfCanceled();

                // Stops between messages when the integration is stopping; unprocessed messages
                // stay on the server.
                if (!KeepRunning)
                    break;

                // Forwarding happens before the actions run, and its failures do not stop
                // processing.
                if (_secureProperties.EmailDetectionAction == EmailArrivalAction.ForwardAndDelete)
                    ForwardEmail(message, EmailAddress.ExtractAddresses(_secureProperties.ForwardTo),
                        _secureProperties.MailSetup.Smtp.EmailAddressFrom, actionContext);

                // The event tells the keep-alive task to stop; it starts unset so the task keeps
                // sending STAT until this message is done.
                var completedEvent = new ManualResetEvent(initialState: false);
                var task = Task.Factory.StartNew(() =>
                {
                    KeepPop3Connection(KeepConnectionInterval, completedEvent);
                }, CancelToken);

                try
                {
                // Attachments mode fires the actions once per attachment, refreshing the email
                // variables before each one.
                if (ContentSource == MailContentSource.Attachments)
                {
                    // A message with no attachments only logs a warning and fires no actions, yet
                    // it is still marked and deleted below.
                    List<MessagePart> attachments = message.MimeMessage.FindAllAttachments();
                    if (attachments.Count == 0)
                        WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_EmailTriggerIntegration_MailHasNoAttachment, DisplayName);
                    else
                    {
                        foreach (MessagePart receivedAttachment in attachments)
                        {
                            SetEmailTriggerVariables(actionContext, message.EmailBody, message.Header);

                            // Decoding uses the message body's encoding when
                            // UseEmailContentEncoding is set, otherwise the configured
                            // AttachmentInputEncoding.
                            SetEventDataVariables(actionContext, receivedAttachment, _secureProperties.UseEmailContentEncoding ? message.EmailBodyEncoding : _secureProperties.AttachmentInputEncoding.ToSystemTextEncoding());
                            SetAttachmentVariables(actionContext, receivedAttachment);

                            if (!FolderTarget.IsPathNullOrWhiteSpace(_secureProperties.AttachmentFolder))
                            {
                                // A null target from an unusable attachment name skips both the
                                // save and the file variables.
                                FileTarget file = GetFilePathAttachment(_secureProperties.AttachmentFolder, receivedAttachment.FileName, CancelToken);
                                SaveDataToFile(receivedAttachment.Body, file, actionContext);
                                //Update variables
                                SetFilePathVariables(actionContext, file);
                            }

                            FireActions(actionContext);

                            // Stopping mid-message leaves the remaining attachments unprocessed,
                            // but the message is still marked and deleted below.
                            if (!KeepRunning)
                                break;
                        }
                    }
                }
                else
                {
                    SetEmailTriggerVariables(actionContext, message.EmailBody, message.Header);

                    SetEventDataVariables(actionContext, message.EmailBody);

                    if (!FileTarget.IsPathNullOrWhiteSpace(_secureProperties.BodyFile))
                    {
                        // Binary writes the raw Body bytes; otherwise EmailBody is encoded with
                        // BodyFileEncoding, such as UTF-8 or a configured code page.
                        byte[] body = _secureProperties.BodyFileEncoding == ActionTextEncoding.Binary ? message.Body : _secureProperties.BodyFileEncoding.ToSystemTextEncoding().GetBytes(message.EmailBody);
                        SaveDataToFile(body, _secureProperties.BodyFile, actionContext);
                        SetFilePathVariables(actionContext, _secureProperties.BodyFile);

                        // Attachments are written into the body file's folder under their own
                        // names, so in Body mode they are saved only when a body file is
                        // configured.
                        string folder = Seagull.Repository.Path.GetDirectory(_secureProperties.BodyFile.Path);
                        var bodyFileFolder = new FolderTarget
                        {
                            Path = folder,
                            FileSystem = _secureProperties.BodyFile.FileSystem,
                            CancelToken = CancelToken
                        };
                        foreach (MessagePart attachment in message.MimeMessage.FindAllAttachments())
                        {
                            var file = GetFilePathAttachment(bodyFileFolder, attachment.FileName, CancelToken);
                            SaveDataToFile(attachment.Body, file, actionContext);
                        }
                    }
                    FireActions(actionContext);
                }

                // Recorded before DELE so that if the session drops, RemoveDeletedMessages can
                // delete the message again next poll.
                _toBeDeletedMessages.Add(message);
                completedEvent.Set();
                // The keep-alive task must finish before DELE, since both use the same client. An
                // exception from the task, such as a kick-off, is rethrown here and skips the
                // deletion.
                WaitTplTask(task, ConversationTimeout);
                DeleteTriggerMessage(message);
                }
                finally
                {
                    // Runs even on exceptions so the keep-alive task always stops; the event is
                    // disposed only once the task has ended, since a running task may still wait
                    // on it.
                    completedEvent.Set();
                    try { task.Wait(ConversationTimeout); }
                    catch (AggregateException) { }
                    if (task.IsCompleted)
                        completedEvent.Dispose();
                }
            }
        }

        /// <summary>
        /// Waits for the keep-alive task up to timeout ms or until cancellation. A task failure is
        /// unwrapped into its first EmailTriggerIntegrationException, or else its first inner
        /// exception. A task still running at the timeout raises nothing.
        /// </summary>
        private void WaitTplTask(Task tpl, int timeout)
        {
            try
            {
                tpl.Wait(timeout, CancelToken);
            }
            catch (AggregateException ex)
            {
                foreach (var e in ex.Flatten().InnerExceptions)
                {
                    if (e is EmailTriggerIntegrationException)
                        throw e;
                }
                throw ex.Flatten().InnerExceptions[0];
            }
        }

        /// <summary>
        /// Opens the connection and then logs in, each as one conversation. Timeouts map to
        /// Pop3ConnectingToServerTimeout and other connect errors to Pop3ConnectionError. Any login
        /// error maps to Pop3AuthenticationFailed, which ends OnRun. A failed connect throws before
        /// login is tried.
        /// </summary>
        internal void ConnectPop3Server(CancellationToken cancelToken)
        {
            try
            {
                Conversation(() =>
                    _pop3Client.Connect(_secureProperties.MailSetup.Pop3.MailServer
                    , _secureProperties.MailSetup.Pop3.IncomingPort
                    , _secureProperties.MailSetup.Pop3.EnableSSL
                    , ConversationTimeout), cancelToken);
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException)
                {
                    throw;
                }
                else if (e is System.TimeoutException)
                {
                    ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3ConnectingToServerTimeout, e);
                }
                else
                {
                    ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3ConnectionError, e);
                }
            }

            try
            {
                Conversation(() =>
                    _pop3Client.Authenticate(_secureProperties.MailSetup.Pop3.UserName
                        , _secureProperties.MailSetup.Pop3.Password.Value), cancelToken);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3AuthenticationFailed, ex);
                }
            }
        }

        /// <summary>
        /// Connects, logs in and downloads messages into _emailMessages inside a single
        /// conversation, from the highest message number down to 1: with 3 messages it fetches 3,
        /// 2, 1. With testEmailSubject set, it stops after the first message whose subject equals
        /// it exactly, so lower-numbered messages are not downloaded. Any fetch error except
        /// cancellation becomes RetrieveMessagesFailed.
        /// </summary>
        internal void ConnectAndRetrieveMessages(string testEmailSubject = null)
        {
            int totalMessages = 0;
            // Cleared before connecting so a failed connection leaves no messages from the
            // previous poll.
            _emailMessages.Clear();
            ConnectPop3Server(CancelToken);
            try
            {
                Conversation(() =>
                 {
                     totalMessages = _pop3Client.GetMessageCount();

                     for (int i = totalMessages; i >= 1; i--)
                     {
                         TriggerMailMessage message = new TriggerMailMessage(i);
                         message.MimeMessage = _pop3Client.GetMessage(i);                        
                         
                         _emailMessages.Add(message);
                         if (null != testEmailSubject && testEmailSubject == message.MimeMessage.Headers.Subject)
                             break;
                     }
                 }, CancelToken);

            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.RetrieveMessagesFailed, ex);
                }
            }
        }

        /// <summary>
        /// Sends QUIT so the server applies this session's DELE marks, retried like other commands,
        /// and forgets the pending deletions only after it succeeds. Every failure, cancellation
        /// included, is wrapped as Pop3UpdateStateFailed.
        /// </summary>
        internal void QuitPop3Connection()
        {
            try
            {
                FaultToleranceConversation(() =>
                {
                    _pop3Client.SendCommand(Pop3Command.QuitAndUpdate);
                });

                _toBeDeletedMessages.Clear();
            }
            catch (Exception e)
            {
                ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3UpdateStateFailed, e);
            }
        }

        /// <summary>
        /// Drops the connection without QUIT; called on every exit path, including after a
        /// successful quit.
        /// </summary>
        internal void DisconnectTcpStream()
        {
            _pop3Client.DisconnectStreams();
        }

        /// <summary>
        /// Marks one message with DELE by the number it had when fetched; the server removes it
        /// only at QUIT. Only server errors map to Pop3DeleteMailFailed, while timeouts and
        /// cancellation pass through unchanged.
        /// </summary>
        internal void DeleteTriggerMessage(TriggerMailMessage message)
        {
            try
            {
                FaultToleranceConversation(() =>
                {
                    _pop3Client.DeleteMessage(message.MessageIndex);
                });
            }
            catch (PopServerException ex)
            {
                ThrowEmailTriggerIntegrationException(EmailTriggerIntegrationErrorCode.Pop3DeleteMailFailed, ex);
            }
        }

        /// <summary>
        /// Sends through SendEmailAction with the configured SMTP settings. Without retry the first
        /// failure is thrown; with retry it waits RetrySmtpInterval between attempts and gives up
        /// after RetrySmtpSend + 1 retries. Cancellation is checked before each attempt, and
        /// WaitInterval returns early on cancel.
        /// </summary>
        internal void SendEmail(MailMessage mailMessage, bool retry)
        {
            int retryCount = 0;

            while (true)
            {
                ThrowIfCanceled();
                try
                {
                    SendEmailAction.SmtpSendEmail(mailMessage, _secureProperties.MailSetup, CancelToken);
                    break;
                }
                catch (Exception)
                {
                    if (!retry)
                        throw;
                    else
                    {
                        if (retryCount <= RetrySmtpSend)
                        {
                            WaitInterval(RetrySmtpInterval);
                            retryCount++;
                            continue;
                        }
                        else
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Polls cancelToken every 100 ms for about 2 s and returns true if no cancel arrives; once
        /// a cancel is seen it keeps sleeping about 6 s in 300 ms steps before throwing
        /// OperationCanceledException.
        /// </summary>
        public static bool TestMock(CancellationToken cancelToken)
        {
            DateTime startToWait = DateTime.Now;
            while ((DateTime.Now - startToWait).TotalMilliseconds < 2000)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    DateTime stop = DateTime.Now;
                    while ((DateTime.Now - stop).TotalMilliseconds < 6000)
                    {
                        Thread.Sleep(300);
                    }

                    cancelToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Sends an empty-bodied message with testSubject to the POP3 mailbox itself, where
        /// TestCheckSentTestMessage can find it by subject. The sender is the SMTP From address, or
        /// the POP3 address when that is blank. Unlike forwarding, the send is not retried.
        /// </summary>
        public void TestSendMessage(string testSubject, CancellationToken cancelToken)
        {
            ValidateTestSmtpServer();

            if (string.IsNullOrEmpty(_secureProperties.MailSetup.Pop3.EmailAddress))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_TestInvalid_Pop3EmailAddressEmpty);

            string sender = string.IsNullOrWhiteSpace(_secureProperties.MailSetup.Smtp.EmailAddressFrom) ? _secureProperties.MailSetup.Pop3.EmailAddress : _secureProperties.MailSetup.Smtp.EmailAddressFrom;

            MailSetup mailSetup = _secureProperties.MailSetup;
            MailMessage message = new MailMessage();
            EmailAddress.SetFromAddress(message, sender, true);
            message.Subject = testSubject;
            // Mono's SmtpClient fails on a null Body, which .NET reads as empty.
            message.Body = string.Empty;
            message.BodyEncoding = Encoding.UTF8;

            MailAddress testReceiver = new MailAddress(mailSetup.Pop3.EmailAddress);
            // Adds a display name when the address carries none.
            if (string.IsNullOrWhiteSpace(testReceiver.DisplayName))
                testReceiver = new MailAddress(mailSetup.Pop3.EmailAddress, "TestSendMessage");
            message.To.Add(testReceiver);
            SendEmailAction.SmtpSendEmail(message, mailSetup, cancelToken);
        }

        /// <summary>
        /// Checks that the POP3 server accepts a connection and the configured login, then quits;
        /// the stream is dropped in every case.
        /// </summary>
        public void TestConnectPop3Server(CancellationToken cancelToken)
        {
            ValidateTestConnectPop3Server();
            try
            {
                ConnectPop3Server(cancelToken);
                QuitPop3Connection();
            }
            finally { DisconnectTcpStream(); }
        }

        /// <summary>
        /// Polls the mailbox until checkSentTimeout ms pass, looking for a message whose subject
        /// matches testSubject. On exactly one match it deletes that message, commits with QUIT and
        /// returns it; otherwise it quits, waits 3 s and tries again. At least one check always
        /// runs, even with a zero timeout, and each pass disconnects.
        /// </summary>
        public TriggerMailMessage TestCheckSentTestMessage(string testSubject, CancellationToken cancelToken, int checkSentTimeout = 60000)
        {
            ValidateTestConnectPop3Server();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            TriggerMailMessageList mailList = null;

            do
            {
                try
                {
                    ConnectAndRetrieveMessages(testSubject);
                    // false asks for non-regular-expression matching, as ProcessTrigger does for
                    // every filter type except RegularExpression.
                    mailList = _emailMessages.GetMatchedMessages(testSubject, false);
                    if (null != mailList && mailList.Count == 1)
                    {
                        DeleteTriggerMessage(mailList[0]);
                        QuitPop3Connection();
                        return mailList[0];
                    }
                    else
                    {
                        QuitPop3Connection();
                        cancelToken.WaitHandle.WaitOne(3000);
                        cancelToken.ThrowIfCancellationRequested();
                    }
                }
                finally { DisconnectTcpStream(); }
            } while (sw.ElapsedMilliseconds < checkSentTimeout);

            throw new Exception(Resources.Msg_EmailTriggerIntegration_TestMessageNotFound);
        }

        /// <summary>
        /// Minimal SMTP checks before a test send; the fuller set lives in OnValidate.
        /// </summary>
        private void ValidateTestSmtpServer()
        {
            if (string.IsNullOrEmpty(_secureProperties.MailSetup.Smtp.MailServer))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_TestInvalid_SmtpServerEmpty);

            if (_secureProperties.MailSetup.Smtp.RequireAuthentication && !_secureProperties.MailSetup.Smtp.UsePop3Setting && string.IsNullOrEmpty(_secureProperties.MailSetup.Smtp.UserName))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_TestInvalid_SmtpUserNameEmpty);
        }

        /// <summary>
        /// Minimal POP3 checks for the test methods: server and user name must be non-empty.
        /// </summary>
        private void ValidateTestConnectPop3Server()
        {
            if (string.IsNullOrEmpty(_secureProperties.MailSetup.Pop3.MailServer))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_TestInvalid_Pop3MailServerEmpty);
            if (string.IsNullOrEmpty(_secureProperties.MailSetup.Pop3.UserName))
                throw new InvalidIntegrationActionException(Resources.Msg_EmailTriggerIntegration_TestInvalid_Pop3UserNameEmpty);
        }
        #endregion Private Methods
    }
}
