/*
 * Runs an integration: an abstract action that owns a group of child actions, counts successful
 * and failed triggers, and decides from configurable limits whether to keep running. Run clears
 * state left by an earlier run, seeds built-in variables into a context, validates, and starts a
 * long-running task whose continuation logs which limit stopped it. Playback and RunActions stamp
 * an event GUID into the log fields, then run the action group either blocking or attached to the
 * parent task. Trigger counts are changed with Interlocked operations so several threads can
 * update them. Log fields, performance counters, cancellation, cloning and lookups are forwarded
 * to the action group as well as to the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Performance;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Compression;
using System.Web;
using Seagull.Framework;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Messaging;
using Seagull.Repository;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations
{
  #region Integration Base Class
  [Serializable]
  [XmlRoot("Integration")]
  public abstract class Integration : IntegrationAction
  {
    #region Integration Serializable Core Properties
    /// <summary>
    /// Backing fields for the two trigger counters, changed only through Interlocked calls.
    /// TriggerCount is their sum.
    /// </summary>
    private int _successTriggerCount = 0;
    private int _failedTriggerCount = 0;

    /// <summary>
    /// Sets the defaults. A limit of -1 means unlimited, because KeepRunning treats any value of
    /// zero or less as no limit. This must run before InitializeObjectFields_Integration, which
    /// dereferences Actions.
    /// </summary>
    public void InitializeProperties_Integration()
    {
      // Default Properties.

      Actions = new ActionGroup();

      // Triggers

      MaxTriggerCount = -1;
      StartupType = IntegrationStartupType.Automatic;

      ContentData = new ContentData();

      IgnoreErrors = true;
      MaxFailedTriggerCount = -1;

    }

    [XmlElement("ActionGroup")]
    public ActionGroup Actions
    {
      get;
      set;
    }

    /// <summary>
    /// Limit on successful plus failed triggers. With 5, KeepRunning turns false once the two
    /// counts add up to 5.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(-1)]
    public int MaxTriggerCount
    {
      get;
      set;
    }

    /// <summary>
    /// Limit on failed triggers only, compared against FailedTriggerCount alone.
    /// </summary>
    [DefaultValue(-1)]
    [XmlAttribute]
    public int MaxFailedTriggerCount
    {
      get;
      set;
    }

    [XmlAttribute]
    [DefaultValue(IntegrationStartupType.Automatic)]
    public IntegrationStartupType StartupType 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// This is an optional property for recording the content of the event when the integration was triggered.
    /// The application may also record this data in the Variables.
    /// </summary>
    [XmlElement]
    public ContentData ContentData
    {
      get;
      set;
    }

    /// <summary>
    /// XmlSerializer's ShouldSerialize pattern: the ContentData element is left out when it is null
    /// or when ContentData reports nothing to write.
    /// </summary>
    public bool ShouldSerializeContentData()
    {
      return ContentData != null && ContentData.ShouldSerialize();
    }

    #endregion

    #region Integration Constructors
    /// <summary>
    /// An event GUID preset by MarkIntegrationEvent(Guid). The parameterless overload uses it once
    /// and then clears it.
    /// </summary>
    protected Guid _eventGUID = Guid.Empty;

    /// <summary>
    /// Properties are initialized first because the object-field setup reads Actions.
    /// </summary>
    public Integration()
    {
      InitializeProperties_Integration();
      InitializeObjectFields_Integration();

      ParentGUID = Guid.Empty;
      Parent = null;
    }

    #endregion

    #region Integration Properties

    /// <summary>
    /// Returns null unless the parent is an IntegrationFileActionGroup.
    /// </summary>
    [XmlIgnore]
    public IntegrationFile ParentIntegrationFile
    {
    get
    {
        IntegrationFileActionGroup group = Parent as IntegrationFileActionGroup;

        if (group == null)
            {
              return null;
            }

            return group.IntegrationFile;
    }
    }

    [XmlIgnore]
    public int TriggerCount
    {
      get
      {
        return SuccessTriggerCount + FailedTriggerCount;
      }
    }

    [XmlIgnore]
    public int FailedTriggerCount
    {
      get
      {
        return _failedTriggerCount;
      }

      // The private setter is used only by ResetTriggerCount. It writes atomically through
      // Interlocked.Exchange, the same way the increments are done.
      private set
      {
        Interlocked.Exchange(ref _failedTriggerCount, value);
      }
    }

    [XmlIgnore]
    public int SuccessTriggerCount
    {
      get
      {
        return _successTriggerCount;
      }

      private set
      {
        Interlocked.Exchange(ref _successTriggerCount, value);
      }
    }

    /// <summary>
    /// Checked between triggers. Example: MaxTriggerCount 10, MaxFailedTriggerCount 3, with 5
    /// successes and 3 failures. The total of 8 is below 10, but 3 failures is not below 3, so the
    /// result is false.
    /// </summary>
    [XmlIgnore]
    internal bool KeepRunning 
    { 
      get
      {
        bool isTrial = false;

        ValidateMinimumRequiredEdition(isTrial);

        return (MaxTriggerCount <= 0 || TriggerCount < MaxTriggerCount)
         && (MaxFailedTriggerCount <= 0 || FailedTriggerCount < MaxFailedTriggerCount);
      }
    }
    #endregion

    #region Run... Methods

    /// <summary>
    /// This is the default Run() entry point for a normal Seagull Integration.
    /// When the integrationActionContext is null, it is created here, inside the Integration.Run() method.
    /// </summary>
    /// <param name="integrationActionContext"></param>
    public override void Run(ActionContext integrationActionContext, bool validate = true)
    {
      // Cancel state, counters, performance counters, the run log and the last error are all
      // cleared first. Without this, a Cancel or a reached limit from an earlier run would stop
      // the new run at once.
      ResetCancel();
      Actions.ResetCancel();
      ResetTriggerCount();
      ResetPerformanceCounters();
      ResetRunLog();
      Actions.ResetLastErrorMessage();

      // A disabled integration logs an error and returns without starting a task.
      if (StartupType == IntegrationStartupType.Disabled)
      {
        WriteMessage(null, ActionMessageLevel.Error, Resources.Msg_Integration_CannotStart_Disabled, DisplayName);
        return;
      }

      WriteMessage(null, ActionMessageLevel.Info, Resources.Msg_IntegrationStarting, DisplayName);

      if (integrationActionContext == null)
      {
        integrationActionContext = new ActionContext();
      }

      // Initialize the Seagull built-in variables.

      foreach (VariableInfo variableInfo in GetBuiltInVariableInfoList(false))
      {
        // Only Name and Description are seeded here, because false leaves out the runtime
        // variables. Any existing values with those names are overwritten.
        integrationActionContext.Variables[variableInfo.VariableName] = variableInfo.SampleValue;
      }

      // The token is read once so that every child action and the continuation share the same
      // token.
      var cancelToken = CancelToken;

      this.Actions.ForEach(x => x.CancelToken = cancelToken);

      if (validate)
      {
        Validate();
      }

      StartNewTask(cancelToken, integrationActionContext, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning, false);

      // The continuation is attached only when a task exists. Because it takes cancelToken, it is
      // skipped after a cancel. The total-trigger limit is tested first, so when both limits are
      // reached only that message is logged.
      if (TplTask != null)
        TplTask.ContinueWith(ant =>
        {
          if (MaxTriggerCount > 0 && TriggerCount >= MaxTriggerCount)
          {
            WriteMessage(integrationActionContext, ActionMessageLevel.Info, Resources.Msg_Integration_Stop_For_MaxTriggerCount, DisplayName);
          }
          else if (MaxFailedTriggerCount > 0 && FailedTriggerCount >= MaxFailedTriggerCount)
          {
            WriteMessage(integrationActionContext, ActionMessageLevel.Info, Resources.Msg_Integration_Stop_For_MaxFailedTriggerCount, DisplayName);
          }

        }, cancelToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Presets a new event GUID. RunActions then calls the parameterless MarkIntegrationEvent,
    /// which uses this preset GUID instead of making another. The actions run asynchronously.
    /// </summary>
    public override void Playback(IntegrationActionState actionState)
    {
      var integrationActionContext = ActionContext.FromActionState(actionState);
      MarkIntegrationEvent(Guid.NewGuid());

      RunActions(integrationActionContext, CancelToken, false);
    }

    /// <summary>
    /// Same as Playback, except that the call blocks until the action group finishes.
    /// </summary>
    public override void PlaybackSynchronously(IntegrationActionState actionState)
    {
      var integrationActionContext = ActionContext.FromActionState(actionState);
      MarkIntegrationEvent(Guid.NewGuid());

      RunActions(integrationActionContext, CancelToken, true);
    }

    /// <summary>
    /// The action group is cancelled before the integration itself.
    /// </summary>
    public override void Cancel()
    {
      Actions.Cancel();
      base.Cancel();  // Cancels the Integration.
    }
    #endregion

    #region Integration IncreaseTriggerCount, ReIntegrationTriggerCount

    /// <summary>
    /// A failure that arrives after cancellation is not counted, so cancelling never moves the
    /// integration toward MaxFailedTriggerCount. Successes are always counted.
    /// </summary>
    public void IncreaseTriggerCount(bool success)
    {
      if (success)
      {
        Interlocked.Increment(ref _successTriggerCount);
      }
      else
      {
        var cancelToken = CancelToken;
        if (cancelToken.IsCancellationRequested)
        {
          return;
        }

        Interlocked.Increment(ref _failedTriggerCount);
      }
    }

    /// <summary>
    /// Moves one trigger from the success count to the failure count, for example 4/1 becomes 3/2.
    /// It does nothing once cancellation is requested.
    /// </summary>
    public void ChangeSuccessToFailureTriggerCount()
    {
      var cancelToken = CancelToken;
      if (cancelToken.IsCancellationRequested)
      {
        return;
      }

      Interlocked.Decrement(ref _successTriggerCount);
      Interlocked.Increment(ref _failedTriggerCount);
    }

    public void ResetTriggerCount()
    {
      FailedTriggerCount = 0;
      SuccessTriggerCount = 0;
    }

    #endregion

    #region Integration ObjectFields and LogFields

    internal override void InitializeObjectFields()
    {
      base.InitializeObjectFields(); // Don't remove this call. Otherwise, InitializeObjetFields() will not be called for a class that extends IntegrationAction directly. 

      InitializeObjectFields_Integration();
    }

    /// <summary>
    /// Names and parents the action group and registers the log fields as lambdas, so they read the
    /// current Name and GUID when a log entry is written. ConnectionGUID is also set to the
    /// integration's GUID.
    /// </summary>
    private void InitializeObjectFields_Integration()
    {
      Actions.Name = "Actions";
      Actions.ParentGUID = GUID;
      Actions.Parent = this;

      Actions.SetLogField("IntegrationName", () => Name);
      Actions.SetLogField("IntegrationGUID", () => GUID.ToString());
      Actions.SetLogField("ConnectionGUID", () => GUID.ToString());

      LogFields["IntegrationName"] = new Func<string>(() => Name);
      LogFields["IntegrationGUID"] = new Func<string>(() => GUID.ToString());
      LogFields["ConnectionGUID"] = new Func<string>(() => GUID.ToString());
    }


    #endregion

    #region Model Related Code

    /// <summary>
    /// The integration is validated before its action group.
    /// </summary>
    protected override void OnValidate()
    {
      base.OnValidate();
      Actions.Validate();
    }
    #endregion

    #region Integration RunActions Overides

    /// <summary>
    /// Convenience overloads. Both run the actions synchronously with the integration's own token.
    /// </summary>
    protected virtual void RunActions()
    {
      RunActions(null, CancelToken, true);
    }

    protected virtual void RunActions(ActionContext actionContext)
    {
      RunActions(actionContext, CancelToken, true);
    }

    /// <summary>
    /// Seeds the built-in variables only when IntegrationName is missing, so a context prepared by
    /// Run or restored from state keeps its values. The Variables collection is cast to
    /// VariableDictionary here.
    /// </summary>
    protected virtual void RunActions(ActionContext actionContext, CancellationToken cancelToken, bool runSynchronously)
    {
      if (actionContext == null)
      {
        actionContext = new ActionContext();
      }

      if (!((VariableDictionary)actionContext.Variables).Contains("IntegrationName"))
      {
        // Initialize the Seagull built-in variables.

        foreach (VariableInfo variableInfo in GetBuiltInVariableInfoList(false))
        {
          actionContext.Variables[variableInfo.VariableName] = variableInfo.SampleValue;
        }
      }

      try
      {
        // The action-execution counter restarts at zero for each event.
        PerformanceCounters.SetValue(ActionSDKPerformanceCounters.ActionExecutions, 0);

        MarkIntegrationEvent();

        WriteEventMessage(actionContext, Resources.Msg_IntegrationEvent, DisplayName);

        if (runSynchronously)
        {
          // Blocks until the group's task finishes. Its result is merged back into the context
          // only when the status is RanToCompletion.
          Actions.RunSynchronously(actionContext, false);
          Actions.TplTask.Wait();

          if (Actions.Status == IntegrationActionStatus.RanToCompletion)
          {
            actionContext.MergeFrom(Actions.Result);
          }
        }
        else
        {
          // When the integration has no task of its own, it adopts the group's task, so callers
          // still have a task to wait on.
          Actions.Run(CancelToken, actionContext, false, TaskCreationOptions.AttachedToParent);

          if (TplTask == null)
          {
            TplTask = Actions.TplTask;
          }
        }
      }
      catch (Exception)
      {
      }
    }

    #endregion

    #region Integration Performance Counters

    /// <summary>
    /// This is an internal method, which is public because it must called from the base class.
    /// 
    /// parentPath looks like /000000-0000-0000-000000000000
    /// </summary>
    /// <param name="parentPath"></param>
    protected internal override void CreatePerformanceCounters(string parentPath, StringBuilder log = null)
    {
      // The log builder is optional. When it is given, it receives begin and end markers around
      // the child entries.
      if (log != null)
      {
        log.Append("--- Integration Begin: Name = " + Name + "\n");
      }

      // Child counters are placed under this integration's GUID. For a parentPath of "/P", the
      // group receives "/P/" followed by the GUID, while the base keeps "/P".
      string path = parentPath + "/" + GUID.ToString();
      Actions.CreatePerformanceCounters(path, log);

      base.CreatePerformanceCounters(parentPath, log);

      if (log != null)
      {
        log.Append("--- Integration End: Name = " + Name + "\n");
      }
    }


    protected internal override void RemovePerformanceCounters()
    {
      // The group's counters are removed before the integration's own counters.
      Actions.RemovePerformanceCounters();
      base.RemovePerformanceCounters();
    }

    protected internal override List<string> GetPerformanceCounterNames()
    {
      return base.GetPerformanceCounterNames();
    }

    public override void ResetPerformanceCounters()
    {
      Actions.ResetPerformanceCounters();
      base.ResetPerformanceCounters();
    }

    #endregion

    #region Integration Find Methods

    /// <summary>
    /// The action group is searched first. The base lookup is used only when the group returns
    /// null.
    /// </summary>
    public override IntegrationAction Find(Guid actionGUID)
    {
      var action = Actions.Find(actionGUID);
      if (action != null)
      {
        return action;
      }
      else
      {
        return base.Find(actionGUID);
      }
    }


    #endregion

    #region Integration Clone Methods

    /// <summary>
    /// Private fields are cloned into the action group and then into the integration.
    /// </summary>
    internal override void OnClonePrivateFields(IntegrationAction sourceAction)
    {
      Actions.OnClonePrivateFields(sourceAction);
      base.OnClonePrivateFields(sourceAction);
    }

    #endregion

    #region Integration SetLogField Methods

    /// <summary>
    /// The field is set on the group and on this integration, so log entries from both carry the
    /// same value.
    /// </summary>
    public override void SetLogField(string fieldName, Func<string> value)
    {
      Actions.SetLogField(fieldName, value);
      LogFieldsDictionary[fieldName] = value;
    }

    #endregion

    #region Methods to Help IntegrationInspector with Variables

    /// <summary>
    /// Returns list of variables that will be defined on play/debug
    /// </summary>
    public virtual List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
    {
      // With includeRuntimeVariables, EventDate and EventTime are taken from the local clock. They
      // use month/day/year without leading zeros and 24-hour time. LastErrorMessage starts as
      // null.
      var list = new List<VariableInfo>();

      list.Add(new VariableInfo("IntegrationName", typeof(string), Name));
      list.Add(new VariableInfo("IntegrationDescription", typeof(string), Description));

      if (includeRuntimeVariables)
      {
        list.Add(new VariableInfo("EventDate", typeof(string), DateTime.Now.ToString("M/d/yyyy")));
        list.Add(new VariableInfo("EventTime", typeof(string), DateTime.Now.ToString("H:mm:ss")));
        list.Add(new VariableInfo("LastErrorMessage", typeof(string), null));
      }

      return list;
    }

    /// <summary>
    /// InitialEventData is always included. EventData is added only for the Unstructured, XML and
    /// BTXML types.
    /// </summary>
    protected List<VariableInfo> GetBuiltInEventDataVariableInfoList(ContentDataType eventDataType)
    {
      var list = new List<VariableInfo>();
      list.Add(new VariableInfo("InitialEventData", typeof(string), null));

      switch (eventDataType)
      {
        case ContentDataType.Unstructured:
        case ContentDataType.XML:
        case ContentDataType.BTXML:
          list.Add(new VariableInfo("EventData", typeof(string), null));
          break;

        default:
          break;
      }
      return list;
    }

    public virtual List<VariableInfo> GetCustomVariableInfoList()
    {
      var list = new List<VariableInfo>();

      VariableDictionary actionContextVariables = Variables as VariableDictionary;

      // Variables must be a VariableDictionary, or this line throws.
      foreach (string variableName in actionContextVariables.Dictionary.Keys)
      {
        // A null value gives a null type rather than throwing.
        Type variableType = actionContextVariables[variableName] == null ? null : actionContextVariables[variableName].GetType();
        list.Add(new VariableInfo(variableName, variableType, actionContextVariables[variableName]));
      }

      return list;
    }

    #endregion

    #region Methods for Tracking Integration Event GUIDs

    /// <summary>
    /// Marks the 'IntegrationEventGUID' log field at the start of an event, using the preset event GUID
    /// if one has been set, or a new GUID otherwise.
    /// </summary>
    public virtual Guid MarkIntegrationEvent()
    {
      // The preset GUID is used if there is one, otherwise a new one is made. Clearing the field
      // means the next event gets a fresh GUID unless a new one is preset.
      Guid eventGUID = _eventGUID == Guid.Empty ? Guid.NewGuid() : _eventGUID;
      _eventGUID = Guid.Empty;
      string eventGUIDString = eventGUID.ToString();
      // The string is captured once, so the log field keeps this event's GUID until the field is
      // set again.
      SetLogField("IntegrationEventGUID", () => eventGUIDString);
      Actions.SetLogField("IntegrationEventGUID", () => eventGUIDString);
      return eventGUID;
    }

    /// <summary>
    /// Stamps the log fields immediately and also stores the GUID so the next parameterless call
    /// reuses it.
    /// </summary>
    public virtual Guid MarkIntegrationEvent(Guid eventGUID)
    {
      _eventGUID = eventGUID;
      string eventGUIDString = eventGUID.ToString();
      SetLogField("IntegrationEventGUID", () => eventGUIDString);
      Actions.SetLogField("IntegrationEventGUID", () => eventGUIDString);
      return _eventGUID;
    }

    #endregion
  }
  #endregion
}
