/*
 * Listens on an MSMQ queue and, for each message received, turns its body into variables and runs
 * the configured actions. The settings are stored as XML attributes. OnValidate checks the MSMQ
 * service, and checks the queue path ahead of time when that path holds no unresolved variables.
 * Otherwise OnRun substitutes the variables and validates the path when it starts. OnRun then
 * opens the queue once and loops while KeepRunning, receiving one message at a time, choosing a
 * formatter and passing the body to ExecuteActions. Each MessageQueueException is converted into
 * an InvalidIntegrationActionException, except QueueNotFound, which can create the queue and keep
 * looping.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Seagull.BtSystem.Support;
using Seagull.Framework;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Messaging;
using Seagull.Framework.Extensions;
using Seagull.Framework.Collections;
using Seagull.Integrations.Properties;
using Seagull.Integrations.Actions;
using Seagull.BtSystem.Support.Actions;

namespace Seagull.Integrations.Integrations
{
  [Serializable]
  [XmlRoot("MessageQueueIntegration")]
  public class MessageQueueIntegration: Integration
  {
    /// <summary>
    /// Sets values that match each property's DefaultValue attribute, so XmlSerializer leaves
    /// unchanged settings out of the saved XML. TypeName is derived from the default name, so it
    /// must be set after Name.
    /// </summary>
    public void InitializeProperties_MessageQueueIntegration()
    {
      this.Queue = "";
      this.QueueMessageFormat = QueueMessageFormat.XML;
      this.QueueMessageEncoding = ActionTextEncoding.UnicodeUTF8;
      this.Transactional = false;
      this.CreateIfNotExist = false;
      this.Name = Properties.Resources.DefaultValue_MessageQueueIntegration_Name;
      this.TypeName = MakeIntegrationTypeName(this.Name);
    }

    #region Designer public properties

    /// <summary>
    /// May contain variables; these are resolved against the action context in OnRun rather than in
    /// OnValidate.
    /// </summary>
    [XmlAttribute]
    [DefaultValue("")]
    public string Queue { get; set; }

    [XmlAttribute]
    [DefaultValue(QueueMessageFormat.XML)]
    public QueueMessageFormat QueueMessageFormat { get; set; }

    [XmlAttribute]
    [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
    public ActionTextEncoding QueueMessageEncoding { get; set; }

    [XmlAttribute]
    [DefaultValue(false)]
    public bool Transactional { get; set; }

    [XmlAttribute]
    [DefaultValue(false)]
    public bool CreateIfNotExist { get; set; }

    #endregion

    public MessageQueueIntegration()
    {
      InitializeProperties_MessageQueueIntegration();
    }

    /// <summary>
    /// XmlIgnore keeps this computed edition requirement out of the serialized settings.
    /// </summary>
    [XmlIgnore]
    public override BtEdition MinimumRequiredEdition { get { return BtEdition.EnterpriseExtended; } }

    /// <summary>
    /// Wraps any creation failure so that the user sees the integration name, the path and the
    /// original error text together.
    /// </summary>
    private void CreateMessageQueue(string path, bool transactional, string displayName)
    {
      try
      {
        MSMQUtility.CreateMessageQueue(path, transactional);
      }
      catch (Exception exc)
      {
        throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_CreateInexistentQueueFailed, displayName, path, exc.Message);
      }
    }

    /// <summary>
    /// Blank paths fail at once. Queue creation happens only when existence is positively known to
    /// be false and createIfNotExist is set.
    /// </summary>
    private void OnValidateQueuePath(string path, bool transactional, bool createIfNotExist, string displayName)
    {
      if (String.IsNullOrWhiteSpace(path))
        throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_PathNotDefined, displayName);

      bool? exists = null;
      try
      {
        exists = MessageQueue.Exists(path);
      }
      catch (ArgumentException exc)
      {
        // An ArgumentException means the path itself is malformed, so it is reported rather than
        // retried.
        throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_CannotCheckExistence_InvalidPath, displayName, path, exc.Message);
      }
      catch (InvalidOperationException)
      {
        try
        {
          // On InvalidOperationException the path is converted with ConvertToQueuePath and checked
          // again; if that also fails, exists stays null.
          exists = MessageQueue.Exists(MSMQUtility.ConvertToQueuePath(path));
        }
        catch { }
      }
      catch { }

      // A null result (existence unknown) skips creation; receive errors in OnRun are left to
      // report the problem.
      if ((exists != null) && (!exists.Value) && createIfNotExist)
        CreateMessageQueue(path, transactional, displayName);
    }

    /// <summary>
    /// Returns false when the body is not a string or does not parse as ContentData; otherwise runs
    /// the actions and returns Actions.RunSuccessfully.
    /// </summary>
    private bool ExecuteActions(ActionContext actionContext, MessageQueueIntegration properties, object receivedMessage)
    {
      if (!(receivedMessage is string))
      {
        WriteMessage(actionContext, ActionMessageLevel.Error,
          String.Format(Properties.Resources.Msg_MessageQueueIntegration_ReceivedObjNotString, properties.DisplayName));
        return false;
      }

      string body = (string)receivedMessage;
      // EventTime uses "H:mm:ss", so a time of nine minutes past seven in the evening becomes
      // 19:09:05 with seconds; date parts have no leading zeros.
      actionContext.Variables["EventDate"] = DateTime.Now.ToString("M/d/yyyy");
      actionContext.Variables["EventTime"] = DateTime.Now.ToString("H:mm:ss");
      actionContext.Variables["InitialEventData"] = body ?? "";

      // Variables inside the body are substituted before parsing. A parse failure is logged and
      // reported as false instead of stopping the receive loop.
      try
      {
        // Get variables
        properties.ContentData.SaveToVariables(actionContext.Variables.Substitute(body) ?? "", actionContext.Variables, "EventData");
      }
      catch (Exception exc)
      {
        WriteMessage(actionContext, ActionMessageLevel.Error, Properties.Resources.Msg_MessageQueueIntegration_QueueBodyNotInCorrectFormat,
          properties.ContentData.ContentDataType.ToUserString(), exc.Message);
        return false;
      }

      RunActions(actionContext);
      return Actions.RunSuccessfully;
    }

    protected override void OnValidate()
    {
      base.OnValidate();
      // The installed check comes first, so a missing service is not reported as merely stopped.
      if (!MSMQUtility.IsServiceInstalled())
        throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_MSMQ_NotInstalled, this.DisplayName);
      else if (!MSMQUtility.IsServiceRunning())
        throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_MSMQ_NotRunning, this.DisplayName);

      // Paths that still contain variables are validated in OnRun once the values are known.
      if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.Queue))
        OnValidateQueuePath(this.Queue, this.Transactional, this.CreateIfNotExist, this.DisplayName);
    }

    protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
    {
      MessageQueueIntegration properties = actionProperties as MessageQueueIntegration;
      // The resolved path is written back to properties.Queue, so later runs with the same
      // properties object see no variables and skip this block.
      if (DynamicConcurrentDictionary.HasUnresolvedVariables(properties.Queue))
      {
        properties.Queue = actionContext.Variables.Substitute(properties.Queue);
        OnValidateQueuePath(properties.Queue, properties.Transactional, properties.CreateIfNotExist, properties.DisplayName);
      }

      using (MessageQueue queue = MSMQUtility.OpenMessageQueue(properties.Queue, true))
      {
        // Workaround to handle MessageQueueException with SharingViolation error.
        try { bool canRead = queue.CanRead; }
        catch { }

        // Starts from the configured flag and uses the queue's own Transactional value only when
        // reading it succeeds.
        bool isTransactionalQueue = properties.Transactional;
        try { isTransactionalQueue = queue.Transactional; }
        catch { }

        while (this.KeepRunning)
        {
          // Checks for cancellation before each receive, so a cancel request ends the loop between
          // messages.
          ThrowIfCanceled();

          Message message = null;
          try
          {
            // A null message is treated as an unreadable queue, and the error names the current
            // Windows account to help diagnose permissions.
            message = MSMQUtility.ReceiveMessageIfReadable(queue, properties.Queue, this.CancelToken, isTransactionalQueue);
            // Each receive attempt is marked with a fresh Guid before the message is checked.
            MarkIntegrationEvent(Guid.NewGuid());

            if (message == null)
              throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_NotReadable,
                properties.DisplayName, properties.Queue, System.Security.Principal.WindowsIdentity.GetCurrent().Name);

            // XML messages are expected to hold a serialized System.String; any other format reads
            // the raw body with the configured text encoding.
            if(properties.QueueMessageFormat == QueueMessageFormat.XML)
              message.Formatter = new XmlMessageFormatter(new string[] { "System.String" });
            else
              message.Formatter = new PlainTextFormatter(properties.QueueMessageEncoding.ToSystemTextEncoding());

            // The catch sets success to false before rethrowing, so the finally block always adds
            // to the trigger count with the correct outcome.
            bool success = false;
            try
            {
              // Each message runs on its own clone of the action context.
              success = ExecuteActions(actionContext.Clone(), properties, message.Body);
            }
            catch { success = false; throw; }
            finally { IncreaseTriggerCount(success); }
          }
          catch (MessageQueueException exc)
          {
            switch(exc.MessageQueueErrorCode)
            {
              // When CreateIfNotExist is set, the queue is created using the transactional flag
              // found above, then the loop continues and tries to receive again.
              case MessageQueueErrorCode.QueueNotFound:
                if (!properties.CreateIfNotExist)
                  throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_QueueNotFound, properties.DisplayName, properties.Queue, exc.Message);
                CreateMessageQueue(properties.Queue, isTransactionalQueue, properties.DisplayName);
                break;
              case MessageQueueErrorCode.IllegalFormatName:
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_IllegalFormatName, properties.DisplayName, properties.Queue, exc.Message);
              case MessageQueueErrorCode.IllegalQueuePathName:
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_IllegalQueuePathName, properties.DisplayName, properties.Queue, exc.Message);
              case MessageQueueErrorCode.AccessDenied:
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_AccessDenied, properties.DisplayName,
                  System.Security.Principal.WindowsIdentity.GetCurrent().Name, properties.Queue, exc.Message);
              case MessageQueueErrorCode.SharingViolation:
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_SharingViolation, properties.DisplayName, properties.Queue, exc.Message);
              default:
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_MessageQueueIntegration_ReceiveMessageError, properties.DisplayName, properties.Queue, exc.Message);
            }
          }
        }
      }

      // Reached only after KeepRunning becomes false.
      return base.OnRun(actionContext, actionProperties);
    }

    public override List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
    {
      var builtInList = base.GetBuiltInVariableInfoList(includeRuntimeVariables);
      // Event data variables depend on ContentDataType, so they are listed only when runtime
      // variables are requested.
      if(includeRuntimeVariables)
        builtInList.AddRange(GetBuiltInEventDataVariableInfoList(this.ContentData.ContentDataType));
      return builtInList;
    }
  }
}
