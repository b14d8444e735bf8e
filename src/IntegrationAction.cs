/*
 * Defines the abstract base for every node of an action tree: each action serializes to and from
 * XML, validates itself, runs on a TPL task and reports messages, counts and status to its
 * ancestors. A run goes from Run, RunSynchronously or Playback through StartNewTask or
 * CreateNewTplTask, which validate, reset the run log, clone the action by an XML round-trip and
 * merge its Variables into the ActionContext. The task body TplTask_OnRun then calls the retrying
 * RunAction, which calls the per-attempt RunAction. That method impersonates the configured
 * credentials, checks the run condition, calls the overridable OnRun and writes an ActionResponse.
 * Messages go through WriteMessage, which forwards them to a caller or a source replica, counts
 * errors and warnings up the Parent chain and writes them to the shared log. Status, Result and
 * Wait are derived from the single _tplTask field, so each new run replaces what they report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using DevExpress.Data.Filtering;
using Seagull.BtSystem.Support;
using Seagull.Framework.Collections;
using Seagull.Framework.Extensions;
using Seagull.Framework.Logging;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations
{
    /// <summary>
    /// Abstract XML-serializable action; derived classes supply the work in OnRun and may add
    /// validation, output variables and performance counters through the virtual hooks.
    /// </summary>
    [Serializable]
    [XmlRoot("Action")]
    public abstract class IntegrationAction
    {
        // Static field(s)

        private static string _propertyFileFolder;         // Path where we save our XML properties
        /// <summary>
        /// One log instance shared by all actions; WriteLogMessage and WriteEventMessage both write
        /// through it.
        /// </summary>
        private static Log _log = new Log();

        // ACTION property fields

        private VariableDictionary _variables = new VariableDictionary();

        // TPL Task associated with this action

        internal protected Task<ActionContext> TplTask
        {
            get { return _tplTask; }
            set { _tplTask = value; }
        }

        // Validation

        internal protected bool ValidationPassed { get; set; }               // True if the Validate method passed for this action
        /// <summary>
        /// Status reads this together with ValidationPassed, so an action that has no task yet but
        /// failed validation reports Faulted instead of Created.
        /// </summary>
        internal protected bool IsValidationPassedFlagSet { get; set; }      // Flag will be set once Validate has been called

        // Cancel Related

        internal protected CancellationToken CancelToken
        {
            // Lazily creates a private CancellationTokenSource when there is neither a source nor
            // an assigned token, so reading this property is what gives Cancel something to
            // trigger. Reading it also has this side effect inside Status.
            get
            {
                if (_cancelToken == CancellationToken.None && _cancelTokenSource == null)
                {
                    this._cancelTokenSource = new CancellationTokenSource();
                    _cancelToken = this._cancelTokenSource.Token;
                }
                return _cancelToken;
            }
            // ResetCancel disposes any source this action owns before the token is stored, so a
            // token assigned here belongs to someone else and Cancel on this action returns early
            // because no source exists.
            set { ResetCancel(); _cancelToken = value; }
        }

        private CancellationTokenSource _cancelTokenSource;
        private CancellationToken _cancelToken = CancellationToken.None;

        // Run Related

        private Task<ActionContext> _tplTask;

        // The action on whose behalf this action is currently running (see InvokeRunSynchronouslyFrom)
        private IntegrationAction _caller;

        // Validation Related

        private object _validateLockObject = new object();

        // Logging Related

        private static readonly TaskSchedulerUnobservedTaskExceptionHandler _unobservedTaskExceptionInstance = TaskSchedulerUnobservedTaskExceptionHandler.Instance;

        private ActionMessageCollection _actionMessageCollection = new ActionMessageCollection();
        private Guid _instanceGUID = Guid.NewGuid();            // This id is used to identify actions in the entire tree

        private object _messageLock = new object();
        /// <summary>
        /// Guards _lastErrorMessage; both accessors of LastErrorMessage take it.
        /// </summary>
        private object _lastErrorMessageLock = new object();

        // Shows the number of error messages that have occurred since the last start
        private int _errorCount;
        // The last error message
        private string _lastErrorMessage = string.Empty;
        // Shows the number of warning messages that have occurred since the last start
        private int _warningCount;

        // use the constructors of derived classes.

        public IntegrationAction()
        {
            GUID = Guid.NewGuid();

            // Sets the property defaults that match the DefaultValue attributes, so XmlSerializer
            // leaves those values out of the XML.
            InitializeProperties_IntegrationAction();

            InitializeObjectFields_IntegrationAction();

			// Each log field is a Func<string>, so the value is read when a message is written,
			// not now; the log writers skip any entry that is not a Func<string>.
			LogFields["ActionName"] = new Func<string>(() => Name);
			LogFields["ActionGUID"] = new Func<string>(() => GUID.ToString());
			LogFields["ParentGUID"] = new Func<string>(() => ParentGUID.ToString());
			LogFields["TaskErrorCountSinceStart"] = new Func<string>(() => ErrorCountSinceStart.ToString());
			LogFields["TaskWarningCountSinceStart"] = new Func<string>(() => WarningCountSinceStart.ToString());

			// Fixed once, from the runtime type at construction.
			IsActionGroup = this is ActionGroup;
        }

        /// <summary>
        /// Timeout -1 makes Wait() block without a limit (any value of 0 or less does).
        /// FailureRetries 0 makes GetMaxRunCountUntilSuccess return 1, and RetryInterval is in
        /// milliseconds.
        /// </summary>
        public void InitializeProperties_IntegrationAction()
        {
            Name = this.GetType().Name;
            RunType = ActionRunType.Always;
            MessagingEnabled = false;
            Description = string.Empty;
            ShowStackTraceOnError = false;
            ReturnVariablesInResponse = false;
            Timeout = -1; // indefinite
            GUID = Guid.NewGuid();
            MinimumMessageLevel = ActionMessageLevel.Error;
            Credentials = new ActionCredentials();
            TypeName = string.Empty;
            FailureRetries = 0;
            RetryInterval = 10000;
        }

        // Run-Time ID of the Parent of this action; set when a child action is added into parent's Actions list
        [XmlIgnore]
        public Guid ParentGUID { get; protected internal set; }
        /// <summary>
        /// LogFields and LogFieldsDictionary return the same object, so a field set through the
        /// dynamic view is visible through the dictionary and the reverse.
        /// </summary>
        [XmlIgnore]
        public dynamic LogFields { get { return _logFieldsDictionary; } }
        [XmlIgnore]
        public DynamicConcurrentDictionary LogFieldsDictionary { get { return _logFieldsDictionary; } set { _logFieldsDictionary = value; } }
        DynamicConcurrentDictionary _logFieldsDictionary = new VariableDictionary();

        [XmlIgnore]
        public IntegrationAction Parent { get; protected internal set; }

        /// <summary>
        /// When set to a different action, run-time statistics, error counts and messages of this
        /// action are also passed on to it (see RunTimeStart, WriteMessage and
        /// IncreaseErrorCountSinceStart).
        /// </summary>
        [XmlIgnore]
        internal IntegrationAction SourceReplica { get; set; }

        /// <summary>
        /// Dynamic view of the same dictionary that is serialized as the Variables element through
        /// Private_VariableDictionary.
        /// </summary>
        public dynamic Variables { get { return _variables; } }
        // Xml Serializer Support

        [XmlAttribute]
        [DefaultValue("")]
        public string Name { get; set; }

        [XmlElement]
        [DefaultValue("")]
        public string Description { get; set; }

        [XmlAttribute("ID")]
        public Guid GUID { get; set; }

        [DefaultValue(ActionRunType.Always)]
        [XmlAttribute]
        public ActionRunType RunType { get; set; }

        [XmlAttribute]
        public bool IgnoreErrors { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool ReturnVariablesInResponse { get; set; }

        [XmlElement]
        public ActionConditionExpression ConditionExpression { get; set; }

        [XmlElement]
        public ActionCredentials Credentials { get; set; }

        /// <summary>
        /// The setter replaces the backing field, so after deserialization Variables returns the
        /// dictionary read from XML.
        /// </summary>
        [XmlElement("Variables")]
        public VariableDictionary Private_VariableDictionary
        {
            get { return _variables; }
            set { _variables = value; }
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool ShowStackTraceOnError { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool MessagingEnabled { get; set; }

        [XmlAttribute]
        [DefaultValue(ActionMessageLevel.Error)]
        public ActionMessageLevel MinimumMessageLevel { get; set; }

        /// <summary>
        /// In milliseconds; read by the parameterless Wait only, and 0 or less means wait without a
        /// limit.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        public int Timeout { get; set; }

        /// <summary>
        /// Used as the total number of attempts, not as extra attempts: a value of 3 gives at most
        /// three runs of a leaf action.
        /// </summary>
        [DefaultValue(0)]
        [XmlAttribute]
        public int FailureRetries { get; set; }

        [XmlAttribute]
        [DefaultValue(10000)]
        public int RetryInterval { get; set; }

        [XmlIgnore]
        public string TypeName { get; set; } // not serialized

        /// <summary>
        /// Throws ArgumentException for null or empty input. After deserializing it calls the
        /// virtual InitializeObjectFields so derived actions can rebuild state that is not in the
        /// XML. Clone finds this method by name through reflection, so renaming or overloading it
        /// breaks cloning.
        /// </summary>
        public static T FromXML<T>(string xml) where T : new()
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("The xml string must not be empty or null.");
            }

			T rtnObject = Serializer.FromString<T>(xml);

			if (rtnObject is IntegrationAction) {
				(rtnObject as IntegrationAction).InitializeObjectFields();
			}

            return rtnObject;
        }

        /// <summary>
        /// The XML is what Clone, SavePropertiesToFile and the logged action state are built from,
        /// so any property left out of serialization is lost in a run copy.
        /// </summary>
        public virtual string ToXML()
        {
            return Serializer.ToString(this);
        }

        /// <summary>
        /// Returns the number of times that the Action should be executed as retries if the run attempt fails.
        /// </summary>
        public int GetMaxRunCountUntilSuccess()
        {
            if (this is Integration)
            {
                return 1;
            }
            if (this is ActionGroup)
            {
                return 1;
            }
            if (this.FailureRetries != 0)
            {
                return FailureRetries;
            }
            return 1;
        }

		/// <summary>
		/// Fills the resource template with the given name; MakeActionTypeName below does the same
		/// with the action template.
		/// </summary>
		internal string MakeIntegrationTypeName(string name)
		{
			return string.Format(Resources.Integration_TypeName_Template, name);
		}

		internal string MakeActionTypeName(string name)
		{
			return string.Format(Resources.Action_TypeName_Template, name);
		}

        // serialization helper methods

        public bool ShouldSerializePrivate_VariableDictionary()
        {
            return this.Private_VariableDictionary.Count > 0;
        }

        /// <summary>
        /// Credentials are written only when IsValid reports them complete.
        /// </summary>
        public bool ShouldSerializeCredentials()
        {
            return this.Credentials.IsValid();
        }

        /// <summary>
        /// The condition is written only for the two condition-based run types and only when an
        /// expression exists; for Always or Never it is dropped from the XML.
        /// </summary>
        public bool ShouldSerializeConditionExpression()
        {
            if (RunType != ActionRunType.UseSingleLineCondition && RunType != ActionRunType.UseMultiLineCondition)
            {
                return false;
            }
            if (ConditionExpression == null)
            {
                return false;
            }

            return true;
        }


        #region Task Run Statistics

        public ActionRunStatistics RunTimeStatistics
        {
            get { return _runStopWatch.RunTimeStatistics; }
        }

        private ActionRunStopWatch _runStopWatch = new ActionRunStopWatch();

        /// <summary>
        /// Unless this is an Integration, the same start is passed to a distinct SourceReplica
        /// first, so the replica accumulates the same timings; RunTimeStop and RunTimeInitialize
        /// below mirror this.
        /// </summary>
        private void RunTimeStart()
        {
            if (!(this is Integration) && this.SourceReplica != null && this.SourceReplica != this)
            {
                this.SourceReplica.RunTimeStart();
            }
            _runStopWatch.Start();
        }

        private void RunTimeStop()
        {
            if (!(this is Integration) && this.SourceReplica != null && this.SourceReplica != this)
            {
                this.SourceReplica.RunTimeStop();
            }
            _runStopWatch.Stop();
        }

        private void RunTimeInitialize()
        {
            if (!(this is Integration) && this.SourceReplica != null && this.SourceReplica != this)
            {
                this.SourceReplica.RunTimeInitialize();
            }
            _runStopWatch.Initialize();
        }

        #endregion Task Run Statistics

        /// <summary>
        /// Returns null unless the task ran to completion. On success it stamps the current Status
        /// onto an ActionResponse before returning the context; if reading the result throws, the
        /// exception goes to LogExceptions and the getter falls through to null.
        /// </summary>
        [XmlIgnore]
        public ActionContext Result
        {
            get
            {
                if (_tplTask != null)
                {
                    if (_tplTask.Status != TaskStatus.RanToCompletion)
                    {
                        return null;
                    }
                    try
                    {
                        var rtnActionContext = _tplTask.Result;
                        if (rtnActionContext != null)
                        {
                            if (rtnActionContext.Response != null)
                            {
                                if (rtnActionContext.Response is ActionResponse)
                                {
                                    (rtnActionContext.Response as ActionResponse).ActionStatus = this.Status;
                                }
                            }
                        }
                        return rtnActionContext;
                    }
                    catch (Exception ex)
                    {
                        LogExceptions(_tplTask.Result, ex);
                    }
                }
                return null;
            }
        }

        [XmlIgnore]
        public virtual ActionResponse Response
        {
            // When there is no completed result, a new ActionResponse is built from this action's
            // own fields and Variables, so this path returns a response even for an action that
            // never ran; otherwise it returns the stored response cast to ActionResponse.
            get
            {
                var result = Result;
                if (result == null)
                {
                    // The task did not run, therefore we need to create a new ActionResponse so the action is represented in the ProcessedActionsGroup
                    var rtnResponse = UpdateActionContextResponse(this, this.Variables, null) as ActionResponse;
                    rtnResponse.ActionStatus = Status;
                    return rtnResponse;
                }
                return result.Response as ActionResponse;
            }
        }

        [XmlIgnore]
        public virtual string ResponseXml
        {
            get
            {
                // Empty string, not null, when there is no ActionResponse.
                var response = this.Response;
                if (response == null)
                {
                    return string.Empty;
                }

                return response.ToXml();
            }
        }
        [XmlIgnore]
        public IntegrationActionStatus Status
        {
            // Maps the task status by numeric value. A faulted task whose token was canceled
            // reports Canceled. Without a task it returns Canceled on a canceled token, Faulted
            // after failed validation, and Created otherwise. Reading CancelToken here can create
            // a token source as a side effect.
            get
            {
                if (_tplTask != null)
                {
                    var rtnStatus = ToIntegrationActionStatus(_tplTask.Status);
                    if (rtnStatus == IntegrationActionStatus.Faulted)
                    {
                        if (CancelToken != CancellationToken.None)
                        {
                            if (CancelToken.IsCancellationRequested)
                            {
                                return IntegrationActionStatus.Canceled;
                            }
                        }
                    }

                    return rtnStatus;
                }
                else
                {

                    if (CancelToken != CancellationToken.None)
                    {
                        if (CancelToken.IsCancellationRequested)
                        {
                            return IntegrationActionStatus.Canceled;
                        }
                    }

                    // Not set
                    if (IsValidationPassedFlagSet)
                    {
                        if (!ValidationPassed)
                        {
                            return IntegrationActionStatus.Faulted;
                        }
                    }

                    return IntegrationActionStatus.Created;
                }
            }
        }

        // This property checks to see if the Action is valid but does not throw exceptions. Use the Validate method to get all of the details as to
        // why the Action validation failed.
        [XmlIgnore]
        public bool IsValid
        {
            // Validate runs in full, so this check also sets ValidationPassed and
            // IsValidationPassedFlagSet and logs the failure at Error level, which raises the
            // error count.
            get
            {
                try
                {
                    Validate();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        [XmlIgnore]
        public bool IsRootActionGroup
        {
            get
            {
                // True for an ActionGroup with no parent or whose parent is the Integration
                // itself.
                return (this is ActionGroup && (Parent == null || this.Parent is Integration));
            }
        }
        #region Properties Related to Logging
        // Returns the error messages count from the begining of the actions tasks
        [XmlIgnore]
        public int ErrorCountSinceStart
        {
            get { return _errorCount; }
            // The setter is atomic through Interlocked; increments go through
            // IncreaseErrorCountSinceStart.
            protected internal set
            {
                Interlocked.Exchange(ref _errorCount, value);
            }
        }

        // Returns the warning messages count from the begining of the actions tasks
        [XmlIgnore]
        public int WarningCountSinceStart
        {
            get { return _warningCount; }
            protected internal set
            {
                Interlocked.Exchange(ref _warningCount, value);
            }
        }

        // Gets or sets the last error message from the actions tasks
        [XmlIgnore]
        public string LastErrorMessage
        {
            get
            {
                bool gotLock = false;
                string value;
                try
                {
                    // Monitor.Enter with a ref flag lets the finally block release the lock only
                    // if it was actually taken.
                    Monitor.Enter(_lastErrorMessageLock, ref gotLock);
                    value = _lastErrorMessage;
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(_lastErrorMessageLock);
                    }
                }
                return value;
            }
            protected internal set
            {
                bool gotLock = false;
                try
                {
                    Monitor.Enter(_lastErrorMessageLock, ref gotLock);
                    _lastErrorMessage = value;
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(_lastErrorMessageLock);
                    }
                }
                // The event is raised outside the lock and receives the stored value; the retrying
                // RunAction subscribes to it to copy the message into the context variables of the
                // current attempt.
                if (this._lastErrorMessagePropertyUpdated != null)
                {
                    this._lastErrorMessagePropertyUpdated(_lastErrorMessage);
                }
            }
        }

        /// <summary>
        /// Private event whose only subscriber in this class is the handler the retrying RunAction
        /// adds and removes around each attempt.
        /// </summary>
        event Action<string> _lastErrorMessagePropertyUpdated;
        // Holds the actions messages collection
        [XmlIgnore]
        public ActionMessageCollection MessageCollection { get { return _actionMessageCollection; } }

        #endregion


        [XmlIgnore]
        public string DisplayName
        {
            // Falls back to the runtime type name when Name is null or empty.
            get
            {
                if (string.IsNullOrEmpty(this.Name))
                {
                    return this.GetType().Name;
                }
                return this.Name;
            }
        }

        /// <summary>
        /// Filled by CreatePerformanceCounters and copied into run copies by OnClonePrivateFields.
        /// </summary>
        public PerformanceCounterDictionary PerformanceCounters { get { return _performanceCounters; } }
        private PerformanceCounterDictionary _performanceCounters = new PerformanceCounterDictionary();

        [XmlIgnore]
        public bool IsActionGroup { get; set; }

        // Distribution Level Properties

        [XmlIgnore]
        public virtual bool Enabled
        {
            // Only RunType Never disables an action; Validate, TplTask_OnRun and the
            // output-variable walk all test this.
            get { return RunType != ActionRunType.Never; }
        }

        [XmlIgnore]
        public virtual BtEdition MinimumRequiredEdition { get { return BtEdition.Automation; } }
        #region Distribution Level Run Methods

        public virtual void Run(bool validate = true)
        {
            Run(new ActionContext(), validate);
        }

        /// <summary>
        /// ResetCancel drops the previous run's source, so the CancelToken read on the next line
        /// creates a fresh one; a null context is replaced with an empty one.
        /// </summary>
        public virtual void Run(ActionContext actionContext, bool validate = true)
        {
            ResetCancel();
            this.Run(this.CancelToken, actionContext != null ? actionContext : new ActionContext(), validate, TaskCreationOptions.AttachedToParent);
        }

        internal virtual void Run(CancellationToken cancelToken,
            ActionContext actionContext,
            bool validate = true,
            TaskCreationOptions taskCreationOptions = TaskCreationOptions.AttachedToParent)
        {
            // Returns as soon as the task is started; callers use Wait to block and Status or
            // Result to inspect the outcome.
            this.StartNewTask(cancelToken, actionContext, taskCreationOptions, validate);
        }

        public virtual void RunSynchronously(bool validate = true)
        {
            // Same cancel reset as the asynchronous Run, so each synchronous run gets its own
            // cancellable token.
            ResetCancel();
            RunSynchronously(CancelToken, new ActionContext(), validate);
        }

        internal virtual void RunSynchronously(CancellationToken cancelToken, ActionContext actionContext, bool validate = true)
        {
            // Rejects a null context with NullReferenceException, unlike the public Run that
            // substitutes a new context.
            if (actionContext == null)
            {
                throw new NullReferenceException("actionContext");
            }

            if (validate)
            {
                this.Validate();
            }

            // Reset first so the counters and messages of the previous run do not leak into this
            // one's response.
            ResetRunLog();

            // The task body runs on this instance but reads its properties from the XML copy, so
            // property edits during the run do not affect it.
            var integrationActionCopy = Clone(this);

            actionContext.Variables.MergeFrom(Variables);
            // This path does not assign _cancelToken before starting; TplTask_OnRun assigns it to
            // cancelToken once the body begins, which is the field ThrowIfCanceled checks.
            _tplTask = new Task<ActionContext>(() => TplTask_OnRun(integrationActionCopy, actionContext, cancelToken), cancelToken, TaskCreationOptions.AttachedToParent);

            try
            {
                ThrowIfCanceled();
                _tplTask.RunSynchronously();
            }
            catch (Exception ex)
            {
                // When a task is cancelled, it throws an exception. Throw the task cancel exception first if that is the case; otherwise, handle the exception
                ThrowIfCanceled();
                throw;
            }
        }

        internal void InvokeRunSynchronouslyFrom(IntegrationAction caller, ActionContext actionContext)
        {
            // Identity values are saved so the finally block can restore them whether the run
            // succeeds or throws.
            var originalName = this.Name;
            var originalGuid = this.GUID;
            var originalParentGuid = this.ParentGUID;
            var originalParent = this.Parent;

            try
            {

                if (caller != null)
                {
                    // While running on the caller's behalf, this action takes the caller's Name,
                    // GUID, ParentGUID and Parent, so log fields (read lazily) and messages appear
                    // under the caller; _caller also makes WriteMessage forward to it.
                    _caller = caller;
                    this.Name = caller.Name;
                    this.GUID = caller.GUID;
                    this.ParentGUID = caller.ParentGUID;
                    this.Parent = caller.Parent;

                    // Using the caller's token means canceling the caller also cancels this run;
                    // validation is always on in this method.
                    this.RunSynchronously(caller.CancelToken, actionContext, true);
                }
                else
                {
                    RunSynchronously(CancelToken, actionContext, true);
                }

            }
            finally
            {
                _caller = null;
                this.Name = originalName;
                this.GUID = originalGuid;
                this.ParentGUID = originalParentGuid;
                this.Parent = originalParent;
            }

        }

        #endregion Run Methods

        #region Playback Methods

        public virtual void Playback(IntegrationActionState actionState)
        {
            ResetCancel();
            // The context is rebuilt from a saved state, and validation is skipped for playback.
            var actionContext = ActionContext.FromActionState(actionState);
            bool validate = false;
            StartNewTask(this.CancelToken, actionContext, TaskCreationOptions.AttachedToParent, validate);
        }

        public virtual void PlaybackSynchronously(IntegrationActionState actionState)
        {
            ResetCancel();
            var actionContext = ActionContext.FromActionState(actionState);
            bool validate = false;
            this.RunSynchronously(CancelToken, actionContext, validate);
        }

        #endregion Playback Methods

        #region ain methods

        public virtual void Cancel()
        {
            // Does nothing when no token source exists, which is the case when CancelToken has not
            // been read since the last reset or when the token was assigned from outside.
            if (_cancelTokenSource == null)
            {
                return;
            }

            _cancelTokenSource.Cancel();

            if (_tplTask == null)
            {
                return;
            }

            // The cancel request is reported at Info level only for non-group actions that have a
            // task.
            if (!(this is ActionGroup))
            {
                var message = string.Format(Resources.Msg_SubmitCancelRequest, this.Name);
                WriteMessage(null, ActionMessageLevel.Info, message);
            }
        }

        /// <summary>
        /// The local named timeout actually means the wait finished. With no task it stays false
        /// and the method returns Timedout.
        /// </summary>
        public virtual WaitStatus Wait()
        {
            // Will be assigned to TRUE inside the catch since WaitStatus.Faulted is an expected behavior
            bool timeout = false;
            if (_tplTask != null)
            {
                try
                {
                    // With 0 or less, Task.Wait blocks without a limit and throws if the task
                    // faulted or was canceled, so reaching the return means it completed
                    // successfully.
                    if (this.Timeout <= 0)
                    {
                        _tplTask.Wait();
                        return WaitStatus.Completed;
                    }
                    else
                    {
                        timeout = _tplTask.Wait(this.Timeout);
                    }
                }
                catch (Exception ex)
                {
                    // Inside an action group the exception is rethrown so the group can tell a
                    // faulted child from a timed-out one.
                    if ((this.Parent is ActionGroup))
                    {
                        //When deep in ActionGroups we want to determine here if an action actually timed out
                        //or if we are just detecting that it faulted.  
                        //___If we return WaitStatus.Timedout always, then the calling ActionGroup thinks that there was a timeout...
                        //___->>In ActionGroups there is special-case logic that prevents WaitStatus.Timedout from simply halting the AG.
                        throw;
                    }
                    //If the exception was not due to a cancel/complete
                    //Print the inner exception from the faulted action 
                    var actionStatus = TplTask.Status;
                    // Only faults are traced; canceled or completed tasks are mapped silently
                    // below.
                    if (actionStatus != TaskStatus.Canceled && actionStatus != TaskStatus.RanToCompletion)
                    {
                        WriteMessage(null, ActionMessageLevel.Trace, "Task wait exception: TPL Status: " + this.Status.ToString() + ": Details: " + ex.FlattenMessage());
                    }
                    timeout = true; //The WaitStatus should still be faulted, not timed out
                }
            }
            // For example, Timeout 5000 with a task still running after 5 s makes Task.Wait return
            // false, and the method reports Timedout.
            if (!timeout)
            {
                return WaitStatus.Timedout;
            }
            return ToWaitStatus(Status);
        }

        public virtual WaitStatus Wait(int timeoutMilliseconds)
        {
            // A value of -1 becomes a -1 ms TimeSpan, which Task.Wait treats as no limit.
            return Wait(TimeSpan.FromMilliseconds(timeoutMilliseconds));
        }

        /// <summary>
        /// Same handling as the parameterless Wait, but the argument replaces the Timeout property
        /// and the trace message shows the raw task status.
        /// </summary>
        public virtual WaitStatus Wait(TimeSpan timeout)
        {
            bool timedout = false;
            if (_tplTask != null)
            {
                try
                {
                    timedout = _tplTask.Wait(timeout);
                }
                catch (Exception ex)
                {
                    //>>>>>See comment in the other Wait() above
                    if ((this.Parent is ActionGroup))
                    {
                        throw;
                    }
                    //If the exception was not due to a cancel/complete
                    //Print the inner exception from the faulted action 
                    var actionStatus = TplTask.Status;
                    if (actionStatus != TaskStatus.Canceled && actionStatus != TaskStatus.RanToCompletion)
                    {
                        WriteMessage(null, ActionMessageLevel.Trace, "Task wait exception: TPL Status: " + TplTask.Status.ToString() + ": Details: " + ex.FlattenMessage());
                    }
                    timedout = true; //The WaitStatus should still be faulted, not timed out
                }
            }

            if (!timedout)
            {
                return WaitStatus.Timedout;
            }
            return ToWaitStatus(Status);
        }


        public virtual void SetLogField(string fieldName, Func<string> value)
        {
            // The delegate is invoked each time a log or event message is written; setting the
            // name again replaces it.
            LogFieldsDictionary[fieldName] = value;
        }


		/// <summary>
		/// Hook called by FromXML after deserialization; overrides should call the base.
		/// </summary>
		internal virtual void InitializeObjectFields()
		{
			InitializeObjectFields_IntegrationAction();
		}

		private void InitializeObjectFields_IntegrationAction()
		{
		}

		/// <summary>
		/// Determines whether the IntegrationAction can be placed under the given parent action group.
		/// </summary>
		/// <param name="newParentActionGroup">The action group that would become the new parent.</param>
		public virtual bool CanAcceptNewParent(ActionGroup newParentActionGroup)
		{
			// The base accepts any non-null group; derived actions can narrow this.
			return newParentActionGroup != null;
		}

		#endregion Main Methods

		#region Variable Related Methods

		/// <summary>
		/// The base publishes no output variables; derived actions override this so later actions
		/// can see their outputs through GetInputVariableInfoList.
		/// </summary>
		public virtual List<VariableInfo> GetOutputVariableInfoList(bool unconditional = false)
		{
			// return variables that remain untouched since variable set/changes are not tracked now
			return new List<VariableInfo>();
		}

		public virtual List<VariableInfo> GetInputVariableInfoList()
		{
			// Integrations and plain ActionGroup instances return null; a subclass of ActionGroup
			// passes the exact type test and continues.
			if (this is Integration)
			{
				// We should never get here, because this method is never called by an Integration, there is an override in Integration
				return null;
			}

			if (this.GetType() == typeof(ActionGroup))
			{
				return null;
			}

			var rtnVariableInfoList = new List<VariableInfo>();

			IntegrationAction thisAction = this;
            ActionGroup parentActionGroup;
            // Climbs one group at a time, collecting at each level what earlier siblings publish,
            // and stops at the first parent that is not an ActionGroup. The result is null, not an
            // empty list, when nothing is found.
            while (thisAction.Parent is ActionGroup)
			{
				parentActionGroup = thisAction.Parent as ActionGroup;
				CollectPreviousActionOutputVariables(parentActionGroup, thisAction, rtnVariableInfoList);
                thisAction = parentActionGroup;
			}

			return rtnVariableInfoList.Count > 0 ? rtnVariableInfoList : null;
		}

        /// <summary>
        /// Collects the output variables visible to currentAction inside parentActionGroup into
        /// variableList; names already in the list are kept, so the earliest addition wins.
        /// </summary>
        protected static void CollectPreviousActionOutputVariables(ActionGroup parentActionGroup, IntegrationAction currentAction, List<VariableInfo> variableList)
        {
            // traverse and add first to get those variables in current group (parentActionGroup) 
            UnionVariableList(parentActionGroup.GetOutputVariableInfoList(), variableList);

            // if currentAction is not null, that means, we have to find variables that are prior this action in the sequence, ActionGroupExecutionModes has to be ActionGroupExecutionModes.Sequence to make this true
            // the case currentAction==null happens when:
            //      (a) parentActionGroup is synchronous, so previsou actions already completed
            //      (b) we are called by parent to find the output variable list

            if (currentAction != null && parentActionGroup.RunMethod != ActionGroupRunMethod.Sequential)
            {
                return;
            }

            // A null currentAction scans all children. If currentAction is not a child, IndexOf
            // gives -1 and no siblings are scanned.
            var curActionIndex = currentAction == null ? parentActionGroup.Actions.Count : parentActionGroup.Actions.IndexOf(currentAction);

            // prepare list; all enabled actions until curAction, no matter if asynchronous or not since only prior ones are visible
            for (var i = curActionIndex - 1; i >= 0; i--)
            {
                // Walks backwards from the nearest preceding sibling, so with children A, B, C and
                // current C, B's variables are added before A's and win on equal names. Disabled
                // siblings are skipped, and nested groups are searched fully because they are
                // passed a null current action.
                if (parentActionGroup[i].Enabled)
                {
                    if (parentActionGroup[i] is ActionGroup)
                    {
                        var actionGroup = parentActionGroup[i] as ActionGroup;
                        CollectPreviousActionOutputVariables(actionGroup, null, variableList);
                    }
                    else
                    {
                        UnionVariableList(parentActionGroup[i].GetOutputVariableInfoList(), variableList);
                    }
                }
            }
        }



		/// <summary>
		/// Returns the auto-pipelined variable name.
		/// </summary>
		public string GetDefaultInputVariableName()
		{
			// Integrations and root action groups have nothing before them to pipe from.
			if (this is Integration || this.IsRootActionGroup)
			{
				// No input variable available
				return string.Empty;
			}

			var rtnVariableInfoList = new List<VariableInfo>();

			IntegrationAction thisAction = this;
            ActionGroup parentActionGroup;
            while (thisAction.Parent is ActionGroup)
			{
				parentActionGroup = thisAction.Parent as ActionGroup;
				CollectPreviousActionOutputVariables(parentActionGroup, thisAction, rtnVariableInfoList);

				// Stops at the nearest level that yields anything; index 0 is then the group's own
				// first output, or else the first output of the nearest enabled preceding sibling.
				if (rtnVariableInfoList.Count > 0) // Found something above us
				{
					return rtnVariableInfoList[0].VariableName;
				}
                thisAction = parentActionGroup;
            }
			return string.Empty;
		}

		/// <summary>
		/// Builds a sample dictionary in this order: file built-ins, file customs, integration
		/// built-ins including run-time ones, integration customs, and finally this action's own
		/// Variables merged in. Each entry's value is the variable's SampleValue.
		/// </summary>
		public VariableDictionary GetDesignTimeVariables()
		{
			var variableDictionary = new VariableDictionary();
			var integration = GetRootIntegration();

			var integrationFile = integration != null ? integration.ParentIntegrationFile : null;

			if (integrationFile != null)
			{
				// Get the Integration file level scope variable
				foreach(VariableInfo userVariableInfo in integrationFile.GetBuiltInVariableInfoList())
				{
					variableDictionary.Add(userVariableInfo.VariableName, userVariableInfo.SampleValue);
				}

				foreach (VariableInfo userVariableInfo in integrationFile.GetCustomVariableInfoList())
				{
					variableDictionary.Add(userVariableInfo.VariableName, userVariableInfo.SampleValue);
				}
			}

			// Get the Integration level scope variable
			if(integration != null)
			{
				foreach(VariableInfo userVariableInfo in integration.GetBuiltInVariableInfoList(includeRuntimeVariables: true))
				{
					variableDictionary.Add(userVariableInfo.VariableName, userVariableInfo.SampleValue);
				}

				foreach(VariableInfo userVariableInfo in integration.GetCustomVariableInfoList())
				{
					variableDictionary.Add(userVariableInfo.VariableName, userVariableInfo.SampleValue);
				}
			}

			if (this.Variables != null)
			{
				variableDictionary.MergeFrom(this.Variables);
			}

			return variableDictionary;
		}

		public Type GetVariableType(string variableName)
		{
            // Strips surrounding percent signs, so "%Total%" is looked up as "Total"; null and
            // blank names fall back to string.
            variableName = variableName == null ? variableName : variableName.RemoveEnclosingChars('%');
			if (string.IsNullOrWhiteSpace(variableName))
			{
				// Return default value of String for empty string
				return typeof(string);
			}

			VariableInfo variableInfo;
			// Looks first among outputs of earlier actions, then in the integration's built-in and
			// custom lists, then in the file's, and returns the first exact-name match; string is
			// used when none matches.
			variableInfo = FindVariableInList(GetInputVariableInfoList(), variableName);

			if (variableInfo != null)
			{
				return variableInfo.VariableType;
			}

			var integration = GetRootIntegration();
			var integrationFile = integration != null ? integration.ParentIntegrationFile : null;

			if (integration != null)
			{
				variableInfo = FindVariableInList(integration.GetBuiltInVariableInfoList(true), variableName)
					?? FindVariableInList(integration.GetCustomVariableInfoList(), variableName);

				if (variableInfo != null)
				{
					return variableInfo.VariableType;
				}
			}

			if (integrationFile != null)
			{
				variableInfo = FindVariableInList(integrationFile.GetBuiltInVariableInfoList(), variableName)
					?? FindVariableInList(integrationFile.GetCustomVariableInfoList(), variableName);

				if (variableInfo != null)
				{
					return variableInfo.VariableType;
				}
			}

			// Return default value of String when nothing matched
			return typeof(string);
		}
		#endregion Variable Related Methods

		#region Distribution Level Methods

		/// <summary>
		/// One attempt of the action: it impersonates, checks the condition, runs OnRun and always
		/// refreshes the response in the finally block, including when the condition skips the run.
		/// </summary>
		protected internal virtual ActionContext RunAction(ActionContext actionContext, IntegrationAction actionCopy)
		{
			try
			{
                // After a successful impersonation the current Windows identity is the
                // impersonated user, and the account line is logged at Info; otherwise it is
                // logged at Trace.
                if (AttachCredentials())
                {
                    WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_ActionRunUsingAccount, WindowsIdentity.GetCurrent().Name);
                }
                else
                {
                    WriteMessage(actionContext, ActionMessageLevel.Trace, Resources.Msg_ActionRunUsingAccount, WindowsIdentity.GetCurrent().Name);
                }

                // With no pending GoTo target the run condition decides; with one, the condition
                // is not evaluated, the pending entry is dequeued and the action runs.
                if (actionContext.NextAction == null)
				{
					if (!OnRunCheckCondition(actionContext))
					{
						return actionContext;
					}
				}
				else
				{
					// Dequeue the previous entry
					actionContext.NextActionList.Dequeue();
				}

				actionContext = OnRun(actionContext, actionCopy);
                // Copies LastErrorMessage into the context variables before OnRunEnded, so a
                // handler of OnRunEndedEvent can see it.
                CopyLocalPropertiesToActionContext(actionContext);
                OnRunEnded(actionContext);

				return actionContext;
			}
			catch (OperationCanceledException ex)
			{
				// Cancellation gets a warning instead of an error log and is rethrown unchanged.
				OnRunCanceled(actionContext);
				throw;
			}
			catch (Exception ex)
			{
				// Other failures are logged at Error level before being rethrown to the retry
				// loop.
				OnRunException(ex, actionContext);
                CopyLocalPropertiesToActionContext(actionContext);
                throw;
			}
			finally
			{
                DetachCredentials();
				// Name, GUID, Enabled and the messaging and variable options come from the run
				// copy, while counts, validation result, status and messages come from this
				// instance, which is where the run's messages are recorded.
				actionContext.Response = UpdateActionContextResponse(actionCopy, actionContext.Variables, actionContext.Response);

				//If this action is the root IntegrationAction, Dispose its connections
				if (this.Parent == null || this is Integration)
				{
					actionContext.Connections.Dispose();
				}

				actionContext.ReleaseAllTokens();
			}
		}

		protected virtual bool OnRunCheckCondition(ActionContext actionContext)
		{
			// With no expression the check passes whatever the RunType; RunType Never is normally
			// stopped earlier in TplTask_OnRun through Enabled.
			if (ConditionExpression == null || RunCondition(actionContext))
			{
				// Integrations and root groups log no per-action event when they start.
				if (!(this is Integration) && !this.IsRootActionGroup)
				{
					WriteEventMessage(actionContext, Resources.Msg_ActionEvent, DisplayName);
				}
				return true;
			}
			WriteEventMessage(actionContext, Resources.Msg_ActionConditionallySkipped, DisplayName);
			return false;
		}

		/// <summary>
		/// The base does no work; derived actions do theirs here and return the context that later
		/// actions receive.
		/// </summary>
		protected virtual ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
		{
			return actionContext;
		}

		protected virtual void OnRunEnded(ActionContext actionContext)
		{
			// Descendent classes with no additional run-time behavior should not modify this. Descendent classes with additional run-time behaviors should always
			// implement an override that calls the base so this operation will still occur.

			if (this.OnRunEndedEvent != null)
			{
				// Raised with this original instance, not the run copy.
				this.OnRunEndedEvent(this);
			}
		}

		protected virtual void OnRunCanceled(ActionContext actionContext)
		{
			WriteMessage(actionContext, ActionMessageLevel.Warning, string.Format(Resources.Msg_ActionCanceled, Name));
		}

        public event Action<IntegrationAction> OnRunEndedEvent;

		/// <summary>
		/// Overrides should call the base, or errors are neither logged nor counted.
		/// </summary>
		protected virtual void OnRunException(Exception exception, ActionContext actionContext)
		{
			// Log any exceptions
			LogExceptions(actionContext, exception);
		}

		protected virtual void OnValidate()
		{
			// See if this action requires a minimum edition to execute.
			bool warnIfTrial = true;
			// May throw for an unsupported or expired license, or write a warning for a trial.
			ValidateMinimumRequiredEdition(warnIfTrial);

			CriteriaOperator criteriaOperator;
			if (RunType == ActionRunType.UseSingleLineCondition || RunType == ActionRunType.UseMultiLineCondition)
			{
				// Only non-empty DxPersistent expressions under a condition run type are checked;
				// other languages pass validation unchanged.
				if (ConditionExpression != null && ConditionExpression.Language == ActionConditionLanguage.DxPersistent && !ConditionExpression.IsEmptyCriteria())
				{
					try
					{
						criteriaOperator = CriteriaOperator.Parse(ConditionExpression.Expression);
					}
					catch(Exception ex)
					{
                        // Parse errors are turned into an InvalidIntegrationActionException
                        // carrying the display name, the expression and the parser message.
                        throw new InvalidIntegrationActionException(Resources.Msg_ConditionInvalid_ParseError, DisplayName, ConditionExpression.Expression, ex.Message);
                    }

					if (!object.ReferenceEquals(criteriaOperator, null))
					{
						var criteriaWalker = new DevExpressCriteriaWalker();
						// The walker is given the display name and expression, which reach the
						// checker as args[0] and args[1].
						criteriaWalker.OnVisit = CriteriaConditionChecker;
						criteriaWalker.Walk(criteriaOperator, DisplayName, ConditionExpression.Expression);
					}
				}
			}
		}

		/// <summary>
		/// Rejects a property operand without a name and a value operand holding null, each with
		/// its own resource message; it returns false for every node it accepts.
		/// </summary>
		private static bool CriteriaConditionChecker(DevExpressCriteriaWalker criteriaWalker, CriteriaOperator criteriaOperator, object[] args)
		{
			if (criteriaOperator is OperandProperty)
			{
				if (string.IsNullOrWhiteSpace((criteriaOperator as OperandProperty).PropertyName))
				{
                    // The display name and expression are read only when exactly two args were
                    // passed; otherwise empty strings fill the message.
                    string dn = args.Length == 2 ? (args[0] as string) : string.Empty;
                    string expr = args.Length == 2 ? (args[1] as string) : string.Empty;
                    throw new InvalidIntegrationActionException(Resources.Msg_ConditionInvalid_MissingVariableName, dn, expr);
                }
			}
			else if( criteriaOperator is OperandValue)
			{
				if((criteriaOperator as OperandValue).Value == null)
				{
                    string dn = args.Length == 2 ? (args[0] as string) : string.Empty;
                    string expr = args.Length == 2 ? (args[1] as string) : string.Empty;
                    throw new InvalidIntegrationActionException(Resources.Msg_ConditionInvalid_HasUnspecifiedValues, dn, expr);
				}
			}
			return false;
		}
		#endregion Distribution Level Methods

		#region Logging Methods

		// Write messages are here.

		internal virtual void WriteMessage(ActionContext actionContext, ActionMessageLevel messageLevel, string message, params object[] args)
		{
			// When running on a caller's behalf, the caller receives the message first, under its
			// own name and counters.
			if (_caller != null && _caller != this)
			{
				_caller.WriteMessage(actionContext, messageLevel, message, args);
			}

			// With a distinct source replica, the replica logs and counts the message itself, and
			// for errors this action and every ancestor get the formatted text as
			// LastErrorMessage.
			if (this.SourceReplica != null && this.SourceReplica != this)
			{
				SourceReplica.WriteMessage(actionContext, messageLevel, message, args);
				if (messageLevel == ActionMessageLevel.Error)
				{
					var formattedMsg = args.Length > 0 ? string.Format(message, args) : message;
					for (IntegrationAction ancestor = this; ancestor != null; ancestor = ancestor.Parent)
					{
						ancestor.LastErrorMessage = formattedMsg;
					}
				}
			}

			// Without a replica the message is counted, logged and sent to the parents here; with
			// one, only this action's message collection receives it, because the replica already
			// did the rest.
			if (this.SourceReplica == null || this.SourceReplica == this)
			{
				// Call the WriteMessageInternal method of the object on which this WriteMessage method was actually called
				WriteMessageInternal(messageLevel, 0, actionContext, message, args);

			}
			else
			{
				WriteActionMessage(messageLevel, message, args);
			}
		}

		/// <summary>
		/// Walks the Parent chain only when no caller or replica is set, since in those cases the
		/// forwarded target already reaches its own parents.
		/// </summary>
		void ForEachParentOnTree(Action<IntegrationAction> operation)
		{
			if (_caller == null && this.SourceReplica == null)
			{
				for (IntegrationAction parent = this.Parent; parent != null; parent = parent.Parent)
				{
					operation(parent);
				}
			}
		}

		protected virtual void WriteMessageInternal(ActionMessageLevel messageLevel, int messageNumber, ActionContext actionContext, string message, params object[] args)
		{
			// An error increments this action's count (and its replica's), sets LastErrorMessage,
			// and does the same for each ancestor when ForEachParentOnTree walks them.
			if (messageLevel == ActionMessageLevel.Error)
			{
				IncreaseErrorCountSinceStart();

				var formattedMsg = args.Length > 0 ? string.Format(message, args) : message;
				LastErrorMessage = formattedMsg;
				ForEachParentOnTree(parent =>
				{
					parent.LastErrorMessage = formattedMsg;
					parent.IncreaseErrorCountSinceStart();
				});
			}

			// Warnings are counted here and on ancestors; IncreaseWarningCountSinceStart itself
			// does not reach a replica.
			if (messageLevel == ActionMessageLevel.Warning)
			{
				IncreaseWarningCountSinceStart();
				ForEachParentOnTree(parent => parent.IncreaseWarningCountSinceStart());
			}

			// The level is cast by numeric value to the logging level type. Each parent's message
			// collection then applies its own MessagingEnabled and MinimumMessageLevel filter.
			WriteLogMessage((Seagull.Framework.Logging.LogLevel)messageLevel, messageNumber, actionContext, message, args);
			WriteActionMessage(messageLevel, message, args);
			ForEachParentOnTree(parent => parent.WriteActionMessage(messageLevel, message, args));
		}

		protected virtual void WriteEventMessage(ActionContext actionContext, string message, params object[] args)
		{
            // Event messages are dropped with no context or with an empty VariableDictionary; they
            // are not counted or added to any message collection.
            if (actionContext == null)
            {
                return;
            }

            if (actionContext.Variables is VariableDictionary)
            {
                if ((actionContext.Variables as VariableDictionary).Count == 0)
                {
                    return; //no messages until after _custom run_ action messages OR BEFORE/EXCLUDING current actions 
                }
            }

			var contextDictionary = new Dictionary<string, object>();

            foreach(KeyValuePair<String, Object> pair in LogFieldsDictionary.Dictionary)
			{
				var getter = pair.Value as Func<string>;
				if (getter != null)
				{
					contextDictionary[pair.Key] = getter.Invoke();
				}
			}

			contextDictionary["IntegrationActionState"] = GetActionContextStateXml(actionContext);
            // Event messages are tagged WithinIntegration or WithinActionGroup, unlike the
            // Integration or Action tags used by WriteLogMessage.
            var messageType = this is Integration ? MessageType.WithinIntegration : MessageType.WithinActionGroup;
            contextDictionary["MessageType"] = ((int)messageType).ToString();

			_log.Write(LogLevel.EventMessage, contextDictionary, message, args);
		}

		/// <summary>
		/// Builds an IntegrationActionState XML snapshot for the log: the action's XML with
		/// variables substituted, the current log field values, user, machine, local and UTC time,
		/// and a copy of the context variables.
		/// </summary>
		private string GetActionContextStateXml(ActionContext actionContext)
		{
            if (actionContext == null)
            {
                return string.Empty; //throwing an exception here would break the whole system bc this method is used in workflow targets!
            }
            
            // The same empty-variables rule as WriteEventMessage gives an empty string here.
            if (actionContext.Variables is VariableDictionary)
            {
                if ((actionContext.Variables as VariableDictionary).Count == 0)
                {
                    return string.Empty; //no logging until after _custom run_ action messages OR BEFORE/EXCLUDING current actions 
                }
            }
            
            var contextDictionary = new Dictionary<string, object>();

            foreach (KeyValuePair<String, Object> pair in LogFieldsDictionary.Dictionary)
			{
				var getter = pair.Value as Func<string>;
				if (getter != null)
				{
					contextDictionary[pair.Key] = getter.Invoke();
				}
			}

			var rtnCaptureState = new IntegrationActionState
			{
				IntegrationActionPropertiesXml = actionContext.Variables.Substitute(this.ToXML())
			};

            rtnCaptureState.Fields.CopyFrom(contextDictionary);
			rtnCaptureState.Fields["User"] = WindowsIdentity.GetCurrent().Name;
			rtnCaptureState.Fields["MachineName"] = Environment.MachineName;
			rtnCaptureState.Fields["Time"] = DateTime.Now;
			rtnCaptureState.Fields["TimeUTC"] = DateTime.UtcNow;
			rtnCaptureState.State.CopyFrom(actionContext.Variables);

			return rtnCaptureState.ToXml();
		}


		protected internal void IncreaseErrorCountSinceStart()
		{

			// The replica is incremented first, then this action atomically, then the error
			// performance counter.
			if (this.SourceReplica != null && this.SourceReplica != this)
			{
				SourceReplica.IncreaseErrorCountSinceStart();
			}

			Interlocked.Increment(ref _errorCount);

			PerformanceCounters.Increment(ActionSDKPerformanceCounters.ActionErrorCountSinceStart);
		}

		protected internal void IncreaseWarningCountSinceStart()
		{
			// do not propagate the warning count
			Interlocked.Increment(ref _warningCount);
		}

		#region Logging Methods

        /// <summary>
        /// Writes one log entry carrying the evaluated log fields, the state snapshot and an
        /// Integration or Action message type, together with the message number.
        /// </summary>
        private void WriteLogMessage(Seagull.Framework.Logging.LogLevel logLevel, int messageNumber, ActionContext actionContext, string message, params object[] args)
		{
			var contextDictionary = new Dictionary<string, object>();

            foreach (KeyValuePair<String, Object> pair in LogFieldsDictionary.Dictionary)
			{
				var getter = pair.Value as Func<string>;
				if (getter != null)
				{
					contextDictionary[pair.Key] = getter.Invoke();
				}
			}

			contextDictionary["IntegrationActionState"] = GetActionContextStateXml(actionContext);
            var messageType = this is Integration ? MessageType.Integration : MessageType.Action;
            contextDictionary["MessageType"] = ((int)messageType).ToString();

			_log.Write(logLevel, messageNumber, contextDictionary, message, args);
		}

		#endregion Logging Methods
		#endregion Logging Methods

		#region Action Credentials Support

        /// <summary>
        /// At most one impersonation per action at a time; AttachCredentials replaces it and
        /// DetachCredentials disposes it.
        /// </summary>
        private Impersonation _impersonator = null;

        protected virtual bool AttachCredentials(bool includeParent = false)
        {
            // With includeParent, each ancestor attaches its own credentials first, recursively up
            // the chain.
            if (includeParent)
            {
                if (this.Parent != null)
                {
                    this.Parent.AttachCredentials(includeParent);
                }
            }

            if (this.Credentials.IsValid())
            {
                // A blank domain is replaced by the machine name: user "svc" on machine "HOST"
                // gives "HOST\svc", which is compared with the current identity without regard to
                // case.
                string newIdentity = string.Format("{0}\\{1}", string.IsNullOrWhiteSpace(this.Credentials.Domain) ? Environment.MachineName : this.Credentials.Domain, this.Credentials.UserName);

                //zero for string comparison indicates a match. 
                bool diffUser = (string.Compare(newIdentity, WindowsIdentity.GetCurrent().Name, true) != 0);
                
                //Only attempt to do a LogonUser if the commands credential information is actually different from what we are running as.
                if (diffUser)
                {
                    if (_impersonator != null)
                    {
                        _impersonator.Dispose();
                    }
                    _impersonator = new Impersonation();

                    // A logon is attempted only when the identity differs; a nonzero result is a
                    // Win32 error code whose text goes into ActionAuthenticationException.
                    int result = _impersonator.LogonUser(this.Credentials.Domain, this.Credentials.UserName, this.Credentials.Password.Value, LogonType.Interactive);

                    if (result != 0)
                    {
                        var win32Exception = new System.ComponentModel.Win32Exception(result);
                        throw new ActionAuthenticationException(Resources.Msg_ActionLogonUserFailed, this.Credentials.FullUserName, win32Exception.Message);
                    }
                    if(diffUser)
                    {
                        return true;
                    }
                }
            }
            // False means no impersonation happened, either because the credentials are incomplete
            // or because they already match the current identity.
            return false;
        }

        /// <summary>
        /// Undoes this action's impersonation before walking to the parents, the reverse of the
        /// order used by AttachCredentials.
        /// </summary>
        protected virtual void DetachCredentials(bool includeParent = false)
        {
            if (_impersonator != null)
            {
                _impersonator.Dispose();
                _impersonator = null;
            }

            if (includeParent)
            {
                if (this.Parent != null)
                {
                    this.Parent.DetachCredentials(includeParent);
                }
            }
        }


		#endregion Action Credentials Support

		#region Messaging Related Methods

		// This method is an internal call
		protected internal void WriteActionMessage(ActionMessageLevel level, string message, params object[] args)
		{
			// Records into this action's own collection.
			WriteActionMessage(_actionMessageCollection, level, message, args);
		}

		protected internal void WriteActionMessage(ActionMessageCollection actionMessageCollection, ActionMessageLevel level, string message, params object[] args)
		{
			// Disabled messaging and levels below MinimumMessageLevel return before the null
			// check, so a null collection is rejected only when a message would be recorded.
			if (MessagingEnabled == false)
			{
				return;
			}

			if ((int)level < (int)MinimumMessageLevel)
			{
				return;
			}

			if (actionMessageCollection == null)
			{
				throw new ArgumentException("The argument actionMessageCollection must not be null.");
			}

			ActionMessage actionMessage = new ActionMessage();
			actionMessage.Level = level;
			// Arguments are formatted only when present, so a message with braces and no args is
			// stored as written.
			actionMessage.Text = args.Length > 0 ? string.Format(message, args) : message;
			actionMessage.ActionName = this.Name;
			actionMessageCollection.Add(actionMessage);

        }

		#endregion Messaging Related Methods

		#region Performance Counters Related Methods dealing with PerformanceCounterDictionary

		protected internal virtual void CreatePerformanceCounters(String parentPath, StringBuilder log = null)
		{
            if (log != null)
            {
                log.Append("--------- " + "IntegrationAction Begin: " + "Name = " + this.Name + "\n");
            }

            List<String> pcList = GetPerformanceCounterNames();
            foreach (String pcName in pcList)
            {
                // Each counter is registered under parentPath followed by "/" and this action's
                // GUID; for example "/root" gives "/root/<guid>" for all three standard counters.
                String thisPath = parentPath + "/" + this.GUID.ToString();
                this.PerformanceCounters.Add(thisPath, pcName);

                if (log != null)
                {
                    log.Append("------------ " + thisPath + "/" + pcName + "\n");
                }
            }

            if (log != null)
            {
                log.Append("--------- " + "IntegrationAction End: " + "Name = " + this.Name + "\n");
            }
		}

		/// <summary>
		/// Lists the standard counters incremented for every action; overrides can add names for
		/// CreatePerformanceCounters to register.
		/// </summary>
		protected internal virtual List<String> GetPerformanceCounterNames()
		{
			// Make a list of all the standard action PC's. We increment the PC's for each action.
			return new List<String>
			{
					ActionSDKPerformanceCounters.ActionRunTime,
					ActionSDKPerformanceCounters.ActionExecutions,
					ActionSDKPerformanceCounters.ActionErrorCountSinceStart
			};
		}

		protected internal virtual void RemovePerformanceCounters()
		{
			// Just remove every PC
			PerformanceCounters.Clear();
		}

		/// <summary>
		/// Only the accumulating values are reset; the counters stay registered.
		/// </summary>
		public virtual void ResetPerformanceCounters()
		{
			// We want to reset counter values that "accumulate" but should not be affected by Integration re-runs.
			PerformanceCounters.ResetValue(ActionSDKPerformanceCounters.ActionRunTime);
			PerformanceCounters.ResetValue(ActionSDKPerformanceCounters.ActionExecutions);
			PerformanceCounters.ResetValue(ActionSDKPerformanceCounters.ActionErrorCountSinceStart);
		}

		public virtual void ResetLastErrorMessage()
		{
			// Goes through the setter, so subscribers of the update event are notified of the
			// empty value.
			LastErrorMessage = string.Empty;
		}

        #endregion Performance Counters Related Methods dealing with PerformanceCounterDictionary

        protected void ThrowIfCanceled()
        {
            // Reads the field, not the property, so the check never creates a token source; with
            // no token it does nothing.
            if (_cancelToken == CancellationToken.None)
            {
                return;
            }

            this._cancelToken.ThrowIfCancellationRequested();
        }

		protected internal void LogExceptions(ActionContext actionContext, Exception exception)
		{
			var message = new StringBuilder();
			// Aggregate exceptions are flattened and their messages joined with ", ", skipping
			// cancellations. If all inner exceptions are cancellations nothing is logged; stack
			// traces are added only when ShowStackTraceOnError is set.
			if (exception is AggregateException)
			{
				// Get that rid of the extra level of inner exceptions since we don't need/want them
				var ex = exception as AggregateException;
				foreach (Exception innerException in ex.Flatten().InnerExceptions)
				{
					if (!(innerException is OperationCanceledException))
					{
						if (message.Length != 0)
						{
							message.Append(", ");
						}
						message.Append(innerException.Message);
						if (ShowStackTraceOnError && innerException.StackTrace != null)
						{
							message.Append("\n" + innerException.StackTrace);
						}
					}
				}
			}
			else
			{
				message.Append(exception.FlattenMessage());
				if (ShowStackTraceOnError && exception.StackTrace != null)
				{
					message.Append("\n" + exception.StackTrace);
				}
			}

			if (message.Length > 0)
			{
				// Logged at Error level, so it also raises the error counts and LastErrorMessage.
				WriteMessage(actionContext, ActionMessageLevel.Error, message.ToString());
			}

		}

		protected internal virtual void ResetCancel()
		{
			// Only a source this action created is disposed; a token assigned from outside is kept
			// because no source exists.
			if (_cancelTokenSource != null)
			{
                _cancelTokenSource.Dispose();
				_cancelTokenSource = null;
				_cancelToken = CancellationToken.None;
			}
		}

		protected internal virtual void Validate()
		{
			// Disabled actions return at once and leave the validation flags unchanged.
			if(!Enabled)
			{
				return;
			}

			bool lockWasTaken = false;
			try
			{
				// Serializes concurrent validation of the same instance, since ValidationPassed
				// and the credential impersonation are per-instance state.
				Monitor.Enter(_validateLockObject, ref lockWasTaken);

				try
				{
                    // OnValidate runs under the action's credentials, so checks that touch
                    // resources see them as the run will.
                    AttachCredentials();
					OnValidate();
					ValidationPassed = true;
				}
				catch (Exception ex)
				{
					ValidationPassed = false;
					LogExceptions(null, ex);
					if (ex is InvalidIntegrationActionException)
					{
						// Rethrow
						throw;
					}
					// Any other exception is rethrown as InvalidIntegrationActionException with
					// the same message, so callers only need to catch that type.
					throw new InvalidIntegrationActionException(ex.Message);
				}
				finally
				{
                    DetachCredentials();
                    // Set in the finally block, so Status can tell "failed validation" from "never
                    // validated" even after an exception.
                    IsValidationPassedFlagSet = true;
                }
			}
			finally
			{
				if (lockWasTaken)
				{
					Monitor.Exit(_validateLockObject);
				}
			}
		}

		protected internal Task<ActionContext> StartNewTask(CancellationToken cancelToken, bool validate = true)
		{
			var actionContext = new ActionContext();
			return StartNewTask(cancelToken, actionContext, TaskCreationOptions.AttachedToParent, validate);
		}

		protected internal Task<ActionContext> StartNewTask(CancellationToken cancelToken, ActionContext actionContext, TaskCreationOptions creationOptions, bool validate = true)
		{
            if(validate)
            {
                this.Validate();
            }

            // The task is only created here; CreateNewTplTask also sets _cancelToken, which
            // ThrowIfCanceled checks next.
            var task = CreateNewTplTask(cancelToken, actionContext, creationOptions);

			// This is here since OCE will be thrown from the constructor of Task, no the Start() method
			try
			{
				ThrowIfCanceled();
				task.Start();
                return task;
			}
			catch (Exception ex)
			{
				// When a task is cancelled, it throws an exception. Throw the task cancel exception first if that is the case; otherwise, handle the exception
				ThrowIfCanceled();
				throw;
			}
		}

        /// <summary>
        /// Prepares a run without starting it: it sets the token field, resets the run log, clones
        /// the action, merges Variables into the context and replaces _tplTask, so Status, Result
        /// and Wait follow this newest run.
        /// </summary>
        protected internal Task<ActionContext> CreateNewTplTask(CancellationToken cancelToken, ActionContext actionContext, TaskCreationOptions creationOptions)
        {
            if (actionContext == null)
            {
                throw new NullReferenceException("actionContext");
            }

            _cancelToken = cancelToken;

            ResetRunLog();

            var integrationActionCopy = Clone(this);

            actionContext.Variables.MergeFrom(Variables);

            // The context is passed as task state and cast back in the body.
            _tplTask = new Task<ActionContext>(s => TplTask_OnRun(integrationActionCopy, (ActionContext)s, cancelToken), actionContext, cancelToken, creationOptions);

            return _tplTask;
        }

		protected void ResetRunLog()
		{
			// Also clears the replica's run statistics; setting LastErrorMessage here notifies
			// subscribers of the empty value.
			RunTimeInitialize();
			ErrorCountSinceStart = 0;
			WarningCountSinceStart = 0;
			LastErrorMessage = string.Empty;
			MessageCollection.Clear();
		}

		protected internal virtual IActionResponse UpdateActionContextResponse(IntegrationAction action, VariableDictionary variables, IActionResponse response)
		{
            var rtnResponse = response as ActionResponse;
            // A response that is not an ActionResponse is replaced by a new one.
            if (rtnResponse == null)
            {
                rtnResponse = new ActionResponse();
            }

            rtnResponse.ID = action.GUID;
            rtnResponse.Name = action.Name;
            rtnResponse.Enabled = action.Enabled;
            rtnResponse.ErrorCountSinceStart = ErrorCountSinceStart;
            rtnResponse.WarningCountSinceStart = WarningCountSinceStart;
            rtnResponse.Validated = ValidationPassed;
            rtnResponse.LastErrorMessage = LastErrorMessage;
            rtnResponse.ActionStatus = Status;

			if (action.MessagingEnabled)
			{
				// ToList takes a snapshot, so messages written later do not change this response.
				rtnResponse.Messages = MessageCollection.ToList(); // Deep copy old value
			}

			// The variables are attached by reference and only when non-empty.
			if (action.ReturnVariablesInResponse && variables != null && variables.Count > 0)
			{
				rtnResponse.VariablesDictionary = variables;
			}

			return rtnResponse;
		}
		#region Get Actions and Variables from Schestration Tree

		public virtual IntegrationAction Find(Guid actionGUID)
		{
			// The base matches only its own GUID and otherwise returns null.
			if (actionGUID == this.GUID)
			{
				return this;
			}
			return null;
		}
		#endregion Get Actions and Variables from Orchestration Tree

		#region Misc... Not Catagorized

		protected ActionCredentials GetActionCredentials()
		{
			// Returns the nearest complete credentials found on this action or an ancestor, or
			// null when none has them.
			if (Credentials.IsValid())
			{
				return Credentials;
			}
			if (Parent == null)
			{
				return null;
			}

			return Parent.GetActionCredentials();
		}

		protected string GetInteractiveUser()
		{
			var actionCredentials = this.GetActionCredentials();
			if (actionCredentials != null)
			{
				return actionCredentials.FullUserName;
			}

			// Without credentials, the current identity is used, except that SYSTEM gives an empty
			// string.
			var wi = WindowsIdentity.GetCurrent();
			if (wi.IsSystem)
			{
				return string.Empty;
			}

			return wi.Name;
		}

		/// <summary>
		/// Task body: it times the run, checks the copy, handles disabled actions and IgnoreErrors,
		/// and runs the retry loop on this instance with the copy supplying properties.
		/// </summary>
		private ActionContext TplTask_OnRun(IntegrationAction integrationActionCopy, ActionContext actionContext, CancellationToken cancelToken)
		{
			RunTimeStart();
			PerformanceCounters.Increment(ActionSDKPerformanceCounters.ActionExecutions);

			var totalTimeStopWatch = System.Diagnostics.Stopwatch.StartNew();

			try
			{
				_cancelToken = cancelToken;

				// A null copy, from a clone that did not yield an IntegrationAction, is reported,
				// recorded in the response and thrown.
				if (integrationActionCopy == null)
				{
					string message = string.Format(Resources.Msg_InvalidCopiedAction, Name);
					WriteMessage(actionContext, ActionMessageLevel.Info, message);
					actionContext.Response = UpdateActionContextResponse(this, actionContext.Variables, actionContext.Response);
					throw new InvalidIntegrationActionException(message);
				}

				// When exactly one GoTo entry is pending, the list is emptied before the run.
				if (actionContext.NextAction != null && actionContext.NextActionList.Count == 1)
				{
					actionContext.NextActionList.Clear(); // Last "next/GoTo" element will always be there...
				}

				// A disabled action is not run unless a GoTo target is pending; it gets a warning
				// and a response and returns the context unchanged.
				if (!integrationActionCopy.Enabled && actionContext.NextAction == null)
				{
					string message = string.Format(Resources.Msg_ActionNotEnabled, Name);
					WriteMessage(actionContext, ActionMessageLevel.Warning, message);
					actionContext.Response = UpdateActionContextResponse(integrationActionCopy, actionContext.Variables, actionContext.Response);
					return actionContext;
				}

				ActionContext rtnActionContext = actionContext;

				// With IgnoreErrors, failures other than cancellation become a warning (none for
				// an Integration), and the original context is returned as if the run had
				// finished.
				if (integrationActionCopy.IgnoreErrors)
				{
					try
					{
						rtnActionContext = RunAction(actionContext, integrationActionCopy, integrationActionCopy.GetMaxRunCountUntilSuccess());
					}
					catch (OperationCanceledException ex)
					{
						// Just rethrow
						throw;
					}
					catch (Exception ex)
					{
						// Ignore any errors and continue on, not logging this as an error.
						if (!(this is Integration))
						{
							WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_Action_FailedButIgnored, DisplayName, ex.Message);
						}
					}
				}
				else
				{
					// Run normally if the error should not be ignored
					rtnActionContext = RunAction(actionContext, integrationActionCopy, integrationActionCopy.GetMaxRunCountUntilSuccess());
				}

				return rtnActionContext;
			}
			finally
			{
				totalTimeStopWatch.Stop();
				// The run-time counter is set to this run's elapsed milliseconds even when the run
				// throws.
				PerformanceCounters.SetValue(ActionSDKPerformanceCounters.ActionRunTime, totalTimeStopWatch.ElapsedMilliseconds);

				RunTimeStop();

				var currentRunTimeStatistics = RunTimeStatistics;
			}

		}

		/// <summary>
		/// Runs up to maxRunCountUntilSuccess attempts. A successful attempt ends the loop, and its
		/// context is returned, which is a clone for any attempt but the last.
		/// </summary>
		private ActionContext RunAction(ActionContext actionContext, IntegrationAction properties, int maxRunCountUntilSuccess)
		{
			var rtnActionContext = actionContext;
			for (var runCount = 0; runCount < maxRunCountUntilSuccess; runCount++)
			{
				// Every attempt but the last works on a clone, so a failed attempt's changes to
				// variables are discarded; the last attempt uses the caller's context.
				rtnActionContext = (runCount == maxRunCountUntilSuccess - 1) // see if it's last run
					? actionContext
					: actionContext.Clone();

				Action<string> copyLastErrorMessage = (lastErrorMessage) =>
				{  //last error message
					if (!string.IsNullOrWhiteSpace(lastErrorMessage))
					{
						rtnActionContext.Variables["LastErrorMessage"] = lastErrorMessage;	
					}
				};

				// While an attempt runs, each change of LastErrorMessage is copied into that
				// attempt's variables; the handler is removed in the finally block.
				_lastErrorMessagePropertyUpdated += copyLastErrorMessage;

				try
				{
					rtnActionContext = RunAction(rtnActionContext, properties);
				}
				catch
				{
					// Cancellation stops retrying at once by throwing OperationCanceledException.
					ThrowIfCanceled();
					if (runCount == maxRunCountUntilSuccess - 1)
					{ // last loop
						throw;
					}

					// For example, FailureRetries 3 with RetryInterval 500 gives three attempts
					// with 1000 ms pauses, and the warning says 1 second because of integer
					// division. Thread.Sleep blocks the task thread and does not observe the
					// token.
					var retryIntervalMilliseconds = Math.Max(properties.RetryInterval, 1000);	//NEVER retry more quickly than 1 second!
					WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_Action_Rerun, DisplayName, (retryIntervalMilliseconds / 1000).ToString());
					Thread.Sleep(retryIntervalMilliseconds);
					continue;
				}
				finally
				{
					_lastErrorMessagePropertyUpdated -= copyLastErrorMessage;
				}

				break;
			}
			return rtnActionContext;
		}

		private IntegrationActionStatus ToIntegrationActionStatus(TaskStatus taskStatus)
		{
			// Note the matching enumeration values (see the IntegrationActionStatus type)
			return (IntegrationActionStatus)taskStatus;
		}

		public virtual IntegrationAction Clone()
		{
			return Clone(this);
		}

		/// <summary>
		/// Deep-copies by serializing to XML and calling FromXML&lt;T&gt; for the runtime type, so
		/// the copy keeps the derived type but loses every XmlIgnore value except those
		/// OnClonePrivateFields restores.
		/// </summary>
		protected virtual IntegrationAction Clone(IntegrationAction sourceAction)
		{
			IntegrationAction rtnIntegrationCopy = null;
			try
			{
				string xml = sourceAction.ToXML();
				MethodInfo mFromXML = typeof(IntegrationAction).GetMethod("FromXML");
				MethodInfo mFromXMLGeneric = mFromXML.MakeGenericMethod(new[] { sourceAction.GetType() });
				object[] args = new object[] { xml };
				object obj = mFromXMLGeneric.Invoke(null, args);
				rtnIntegrationCopy = obj as IntegrationAction;

				if (rtnIntegrationCopy != null)
				{
					rtnIntegrationCopy.OnClonePrivateFields(sourceAction);
				}
			}
			catch (Exception ex)
			{
				// Any failure, including in OnClonePrivateFields, is logged at Error level and
				// thrown as a new exception naming the action and its type.
				string actionName = string.IsNullOrEmpty(sourceAction.Name) ? string.Empty : "'" + sourceAction.Name + "'";
				string msg = string.Format(Resources.Msg_CloneActionFailed, actionName, sourceAction.GetType().Name, ex.FlattenMessage());
				Exception newEx = new Exception(msg);
				LogExceptions(null, newEx);
				throw newEx;
			}

			return rtnIntegrationCopy;
		}

		/// <summary>
		/// Copies the run-time state that serialization drops: the cancel token, the validation
		/// result, the performance counters and the log field delegates.
		/// </summary>
		internal virtual void OnClonePrivateFields(IntegrationAction sourceAction)
		{
			// Copy over the other internal fields not copied by serialization
			CancelToken = sourceAction.CancelToken;
			ValidationPassed = sourceAction.ValidationPassed;

			PerformanceCounters.CopyFrom(sourceAction.PerformanceCounters);

            // The copied delegates keep reading the source instance's values, such as its Name and
            // GUID, and entries that are not Func<string> become null.
            foreach (KeyValuePair<String, Object> pair in sourceAction.LogFieldsDictionary.Dictionary)
            {
                SetLogField(pair.Key, pair.Value as Func<String>);
            }
        }

		/// <summary>
		/// Returns true or false based on the condition value.
		/// </summary>
		protected bool RunCondition(ActionContext actionContext)
		{
			// Always and Never decide at once; every other run type needs an expression and is
			// false without one.
			switch (RunType)
			{
				case ActionRunType.Always:
					return true;
				case ActionRunType.Never:
					return false;
				default:
					if (ConditionExpression == null)
					{
						return false;
					}

					// The expression is evaluated against the context's current variables.
					ConditionExpression.VariableDictionary = (VariableDictionary)actionContext.Variables;

                    if (!RunActionConditionExpression(ConditionExpression, actionContext))
                    {
                        // A false condition is recorded on the response as
                        // ConditionExpressionResult false.
                        if (actionContext.Response is ActionResponse)
                        {
                            var response = actionContext.Response as ActionResponse;
                            response.ConditionExpressionResult = false;
                        }
                        return false;
                    }
                    return true;
			}
		}

		private bool RunActionConditionExpression(ActionConditionExpression expression, ActionContext actionContext)
		{
			// Only DxPersistent expressions are evaluated; an empty one is true, an unparsable one
			// is false, and any other language is treated as true.
			if (expression.Language == ActionConditionLanguage.DxPersistent)
			{
				if (expression.IsEmptyCriteria())
				{
					return true;
				}

				var criteriaOperator = CriteriaOperator.TryParse(expression.Expression);
				if (object.ReferenceEquals(criteriaOperator, null))
				{
					return false;
				}

				try
				{
					var criteriaToExpressionTranslatorProcessor = new CriteriaToExpressionConverter(expression.VariableDictionary, expression.VariableDataTypeString, this, actionContext);

					// The criteria tree is turned into a LINQ expression that is compiled and
					// invoked once per evaluation.
					var lambda = System.Linq.Expressions.Expression.Lambda<Func<bool>>(criteriaToExpressionTranslatorProcessor.Process(criteriaOperator)).Compile();
					return lambda.Invoke();
				}
                catch(ActionException)
                {
                    // ActionException passes through so it can stop the run; other evaluation
                    // errors become a warning and a false result.
                    throw;
                }
				catch (Exception ex)
				{
					WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_ConditionFailed_ExceptionMessage, DisplayName, ex.Message);
					return false;
				}
			}

			// Not supported Language
			return true;
		}

        private void CopyLocalPropertiesToActionContext(ActionContext actionContext)
        {
            // Blank messages are not copied, so an earlier LastErrorMessage in the variables is
            // kept.
            if (!string.IsNullOrWhiteSpace(this.LastErrorMessage))
            {
                actionContext.Variables.LastErrorMessage = this.LastErrorMessage;
            }
        }

		private WaitStatus ToWaitStatus(IntegrationActionStatus status)
		{
			// Default value
			var rtnWaitStatus = WaitStatus.None;
			// Canceled and RanToCompletion map directly; every other status, including Created and
			// Running, maps to Faulted.
			switch (status)
			{
				case IntegrationActionStatus.Canceled:
					rtnWaitStatus = WaitStatus.Canceled;
					break;
				case IntegrationActionStatus.RanToCompletion:
					rtnWaitStatus = WaitStatus.Completed;
					break;
				default:
					rtnWaitStatus = WaitStatus.Faulted;
					break;
			}

			return rtnWaitStatus;
		}
		#endregion Misc... Not Catagorized

		#region XML Properties File Support

		protected static string PropertyFileFolder
		{
			get
			{
				// The folder path is computed once and cached in a static field for all actions;
				// it is a fixed subfolder of the common application data folder.
				if (string.IsNullOrEmpty(_propertyFileFolder))
				{
					_propertyFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Seagull", "Services", "Integrations", "Data");

					// Errors while creating the folder are ignored, so callers may still receive a
					// path that does not exist.
					try
					{
						if (!Directory.Exists(_propertyFileFolder))
						{
							Directory.CreateDirectory(_propertyFileFolder);
						}
					}
					catch
					{
						// * This folder is included with the installer so it should always be there
						// * The Performance Instrumentation methods will catch the exception
						// do nothing
					}
				}
				return _propertyFileFolder;
			}
		}

		protected string DefaultPropertyFilePath
		{
			get
			{
				// For example, an action whose GUID is g gets "<folder>/g.xml".
				var rtnFilePath = Path.Combine(PropertyFileFolder, GUID.ToString());
				rtnFilePath = Path.ChangeExtension(rtnFilePath, ".xml");
				return rtnFilePath;
			}
		}

		/// <summary>
		/// An empty path means the default file. The file is created or overwritten with UTF-8 XML,
		/// and any failure returns false instead of throwing.
		/// </summary>
		public bool SavePropertiesToFile(string path = "")
		{
			if (string.IsNullOrEmpty(path))
			{
				path = DefaultPropertyFilePath;
			}

			try
			{
				using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
				using (TextWriter tw = new StreamWriter(fs, System.Text.Encoding.UTF8))
				{
					tw.Write(this.ToXML());
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// An empty path means the default file. The file is opened without sharing, and any
		/// failure, including bad XML, returns default(T), which is null for classes.
		/// </summary>
		public T ReadPropertiesFromFile<T>(string path = "") where T : new()
		{
			if (string.IsNullOrEmpty(path))
			{
				path = DefaultPropertyFilePath;
			}

			try
			{
				using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
				using (TextReader tr = new StreamReader(fs, System.Text.Encoding.UTF8))
				{
					return FromXML<T>(tr.ReadToEnd());
				}
			}
			catch
			{
				return default(T);
			}
		}

		public bool DeletePropertyFile(string path = "")
		{
			if (string.IsNullOrEmpty(path))
			{
				path = DefaultPropertyFilePath;
			}

			try
			{
				// File.Delete does not throw for a missing file, so that case returns true; other
				// errors return false.
				File.Delete(path);
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion XML Properties Support

		#region Helper methods

		/// <summary>
		/// Appends a copy of each item whose name is not yet in the target, using case-sensitive
		/// matching; the first entry with a given name wins, and either list being null makes this
		/// a no-op.
		/// </summary>
		protected static void UnionVariableList(List<VariableInfo> newList, List<VariableInfo> targetList)
		{
			if (newList == null || targetList == null)
			{
				return;
			}
			foreach(VariableInfo newItem in newList)
			{
				bool addNewItem = true;
				foreach(VariableInfo oldItem in targetList)
				{
					if(oldItem.VariableName == newItem.VariableName)
					{
						addNewItem = false;
						break;
					}
				}

				if(addNewItem)
				{
					targetList.Add(new VariableInfo(newItem.VariableName, newItem.VariableType, newItem.SampleValue));
				}
			}
		}

		protected void ValidateMinimumRequiredEdition(bool warnIfTrial)
		{
			// Refreshes the licensing data before each check so a license change is seen without a
			// restart.
			BarTenderLicensingRegistryInfo.Refresh();

			// First, see if our EPS/Invalid this constraint is not met
			bool eventProcessingServiceConstraint  = (BarTenderLicensingRegistryInfo.Edition < MinimumRequiredEdition);
			
			// An edition below the minimum is fatal unless it is a valid trial; an expired trial
			// is always fatal.
			bool invalidEdition = eventProcessingServiceConstraint && !BarTenderLicensingRegistryInfo.IsValidTrial;
			// A lower edition running as an event-processing or trial install produces a warning
			// instead.
			bool eventProcessingTrial = BarTenderLicensingRegistryInfo.IsEPSOrTrial? eventProcessingServiceConstraint: false;

			var licenseMessage = BarTenderLicensingRegistryInfo.GetEditionString(MinimumRequiredEdition);

			if(invalidEdition || BarTenderLicensingRegistryInfo.IsExpiredTrial)
			{
				var msg = string.Format(Resources.Msg_IntegrationAction_RequireEditionToRun, DisplayName, licenseMessage);
				throw new InvalidIntegrationActionException(msg);
			}
			else if(warnIfTrial)
			{
				if(eventProcessingTrial)
				{
					WriteMessage(null, ActionMessageLevel.Warning, Resources.Msg_IntegrationAction_TrialWarning,this.DisplayName, licenseMessage);
				}
			}
		}

		/// <summary>
		/// Returns this action if it is an Integration, otherwise the nearest Integration ancestor,
		/// or null when there is none.
		/// </summary>
		protected Integration GetRootIntegration()
		{
			IntegrationAction rtnAction = this;
			while (rtnAction != null)
			{
				if (rtnAction is Integration)
				{
					break;
				}
				rtnAction = rtnAction.Parent;
			}

			return rtnAction as Integration;
		}

		/// <summary>
		/// Climbs until the parent is an Integration or null; in Integration &gt; G1 &gt; G2 &gt;
		/// A, calling this on A returns G1. The result is null when the node reached is not an
		/// ActionGroup.
		/// </summary>
		public ActionGroup GetRootActionGroup()
		{
			IntegrationAction rtnAction = this;
			while (rtnAction.Parent != null)
			{
				if (rtnAction.Parent is Integration)
				{
					break;
				}
				rtnAction = rtnAction.Parent;
			}

			return rtnAction as ActionGroup;
		}

		/// <summary>
		/// Exact, case-sensitive name match; a null list gives null.
		/// </summary>
		private VariableInfo FindVariableInList(List<VariableInfo> variableInfoList, string variableName)
		{
			if (variableInfoList == null)
			{
				return null;
			}

			return variableInfoList.Find(x => x.VariableName == variableName);
		}

        /// <summary>
        /// Starts at the parent and climbs only through ActionGroup ancestors, returning the first
        /// of type T that passes the predicate, or null.
        /// </summary>
        public static T FindAncestor<T>(IntegrationAction child, Func<T, bool> predicate = null) 
            where T : ActionGroup
        {
            if (child == null)
            {
                return default(T);
            }

            var current = child.Parent as ActionGroup;

            while (current != null)
            {
                var matchingType = current as T;
                if (matchingType != null)
                {
                    if (predicate == null || predicate(matchingType)) //if there is no filtering predicate passed in, return the first instance of T. Else return the isntance that first matches
                    {
                        return matchingType;
                    }
                }

                current = current.Parent as ActionGroup;
            }

            return default(T);
        }

        /// <summary>
        /// Prefixes the parent's name with the delimiter, for example "Group1/Print"; with no
        /// parent or a blank parent name the short name is returned.
        /// </summary>
        public string GetCompoundName(string shortName)
        {
            string parentName = (this.Parent != null) ? this.Parent.Name : String.Empty;
            if (string.IsNullOrWhiteSpace(parentName))
            {
                return shortName;
            }
            return string.Format("{0}{1}{2}", parentName, CompoundNameDelimiter.ToString(), shortName);
        }

        /// <summary>
        /// Removes the prefix only when it is exactly the parent's name plus the delimiter, and
        /// otherwise returns the input unchanged.
        /// </summary>
        public string GetShortNameFromCompoundName(string compoundName)
        {
            string parentName = (this.Parent != null) ? this.Parent.Name : String.Empty;

            if (string.IsNullOrWhiteSpace(parentName))
            {
                return compoundName;
            }

            var qualifier = string.Format("{0}{1}", parentName, CompoundNameDelimiter.ToString());
            if (compoundName.StartsWith(qualifier))
            {
                return compoundName.Substring(qualifier.Length);
            }
            return compoundName;
        }

        /// <summary>
        /// Used by both GetCompoundName and GetShortNameFromCompoundName, so they stay inverse to
        /// each other.
        /// </summary>
        public const char CompoundNameDelimiter = '/';

        #endregion Helper Methods
    }
}
