/*
 * Runs an HTTP listener that turns each incoming GET or POST on
 * /Integration/{ServiceName}/Execute/ into a run of the integration's action group, then writes a
 * response built from the results. OnRun resolves and checks the service name, starts an
 * HttpListener with the chosen authentication scheme and arms one asynchronous BeginGetContext.
 * Each RequestHandler callback re-arms the next one before doing its own work, so requests are
 * served concurrently on thread-pool threads. A per-run WebRequestIntegrationState carries the
 * listener, the resolved service name, the executing-request count and a lock object that
 * serializes cloning, logging and counter updates. OnRun then polls until stopped or canceled,
 * gives in-flight requests up to five seconds, and closes the listener.
 */
using Seagull.BtSystem.Support;
using Seagull.Framework.Collections;
using Seagull.Framework.Database;
using Seagull.Framework.Extensions;
using Seagull.Framework.Serialization;
using Seagull.Framework.Threading;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    //NOTE: If you change the XmlRootAttribute name, you must reset the default for Name property value.
    [Serializable]
    [XmlRoot("WebRequestIntegration")]
    public class WebRequestIntegration : Integration
    {
        #region Constants

        /// <summary>
        /// Lowest port OnValidate accepts; the upper bound is IPEndPoint.MaxPort, so valid ports
        /// run from 1 to 65535.
        /// </summary>
        private const int _minPort = 1;

        #endregion

        #region Private Members

        /// <summary>
        /// When true, ToResponseString appends the whole serialized IntegrationActionResponse to
        /// the action summary as a Trace message. Only RunReturningActionResponse sets it, and
        /// nothing in this class clears it, so it applies to every later request handled by this
        /// instance.
        /// </summary>
        bool _actionResponseAsActionSummaryMessage = false; // BarTender should support (on the client) Web Request Integrations that produce an ActionSummary

        #endregion

        #region Constructors

        /// <summary>
        /// Sets every property to the value its DefaultValue attribute declares, so XML that omits
        /// an attribute deserializes to the same value the serializer assumes it has.
        /// </summary>
        public void InitializeProperties_WebRequestIntegration()
        {
            this.ServiceName = "%IntegrationName%";
            this.Port = 80;
            this.ResponseAction = null;
            this.ResponseHeaders = new SerializableStringDictionary();
            this.ResponseFormat = Integrations.ResponseFormat.Xml;
			// Builds the text %Response%; Response is the variable name RunResponseAction gives
			// the IntegrationActionResponse.
			this.ResponseData = new DataTarget() { Value = string.Format("%{0}%", "Response") };
            this.ResponseWaitForCompletion = true;
            this.Authentication = WebRequestAuthenticationType.Anonymous;
            // Name must be assigned before the next line, because TypeName is derived from it.
            this.Name = Resources.DefaultValue_WebRequestIntegration_Name;
            this.TypeName = MakeIntegrationTypeName(this.Name);
            this.SendResponseToClient = true;
        }
        #endregion

        #region Public Properties

        /// <summary>The HTTP Listener network port to use.</summary>
        [XmlAttribute]
        [DefaultValue(80)]
        public int Port { get; set; }


        /// <summary>The HTTP url to use, aka url path.</summary>
        [XmlAttribute]
        [DefaultValue("%IntegrationName%")]
        public string ServiceName { get; set; }

        /// <summary>Run the specified set of actions to produce a response.  The IntegrationActionResponse is available as %Response%</summary>
        [XmlElement]
        public ActionGroup ResponseAction { get; set; }

		/// <summary>The http headers to use when sending the web response.</summary>
		[XmlElement]
		public SerializableStringDictionary ResponseHeaders { get; set; }

        /// <summary>The response data is formatted accordingly.</summary>
        [DefaultValue(ResponseFormat.Xml)]
        [XmlAttribute]
        public ResponseFormat ResponseFormat { get; set; }

        /// <summary>The response data to send to the browser.  Not used when the WebRequestIntegration is used within an EventAction.
        /// If the ResponseFormat is Xml, a StatusAggregateActionResponse is returned.</summary>
        [XmlElement]
        public DataTarget ResponseData { get; set; }

        /// <summary>By default wait on the ResponseAction to complete before responding to the browser.</summary>
        [DefaultValue(true)]
        [XmlAttribute]
        public bool ResponseWaitForCompletion { get; set; }

        /// <summary>The authentication type to use.  Note: New in 9.0, AuthenticationType is now called Authentication.</summary>
        [DefaultValue(WebRequestAuthenticationType.Anonymous)]
        [XmlAttribute]
        public WebRequestAuthenticationType Authentication { get; set; }

        /// <summary>When true, then the response is sent back to the client.  A response is sent even if the integration fails within the response action.</summary>
        [DefaultValue(true)]
        [XmlAttribute]
        public bool SendResponseToClient { get; set; }
        #endregion

        #region XmlConstructor

        /// <summary>
        /// Parameterless constructor required by XmlSerializer; it applies the defaults before the
        /// serializer overwrites whatever the XML supplies.
        /// </summary>
        public WebRequestIntegration()
        {
            InitializeProperties_WebRequestIntegration();
        }
        #endregion

        #region Transient Properties

        /// <summary>
        /// Computed rather than stored, so XmlIgnore keeps it out of the serialized form.
        /// </summary>
        [XmlIgnore]
        public override BtEdition MinimumRequiredEdition
        {
            get { return BtEdition.PackAndPrint; }
        }


        #endregion

        #region Public Methods

        /// <summary>Runs the WebRequestIntegration so that C# code can access the response.</summary>
        /// <remarks>NOTE: This method is only used by unit tests.</remarks>
        internal void RunReturningActionResponse()
        {
            try
            {
                // This literal is the exact marker ToResponseString compares against; matching it
                // makes the response body a serialized WebRequestIntegrationResponseActionSummary
                // instead of substituted text.
                this.ResponseData.Value = "%__internal_ActionSummaryVariable_{271E0413-7AD2-4B56-BB47-701D8702C5E8}__%";
                // Must be set before Run so the request handlers see it when they build the body.
                _actionResponseAsActionSummaryMessage = true;

                // Any exception from the run is discarded by the empty catch below, so callers get
                // no failure signal from this method.
                this.Run(true);
            }
            catch { } //used only by unit tests
        }
        #endregion

        #region Protected Methods

        /// <summary>Starts the HTTP Listener service without blocking the calling thread.</summary>
        /// <param name="actionContext">The context to run the integration with.</param>
        /// <param name="actionProperties">The integration configuration properties.</param>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // The settings object comes from actionProperties, not from this, so the listener,
            // port and authentication follow the properties passed in.
            WebRequestIntegration settings = actionProperties as WebRequestIntegration;
            // One state object is shared by the listener loop and every concurrent RequestHandler
            // callback for this run.
            WebRequestIntegrationState state = new WebRequestIntegrationState(actionContext, settings);
            // Runs before the listener is built because the URL prefix uses state.ServiceName,
            // which may only be resolved here.
            OnRunVariableSubstituteAndValidate(state, actionContext.Variables);
            try
            {
                // Start Listening...
                state.Listener = new HttpListener();
                state.Listener.Prefixes.Add(GetHttpListenerUrlPrefix(settings.Port, state.ServiceName));

                // Windows and any unrecognized value both fall through to
                // IntegratedWindowsAuthentication.
                switch (state.Properties.Authentication)
                {
                    case WebRequestAuthenticationType.Anonymous:
                        state.Listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                        break;
                    case WebRequestAuthenticationType.Basic:
                        state.Listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                        break;
                    case WebRequestAuthenticationType.Windows:
                    default:
                        state.Listener.AuthenticationSchemes = AuthenticationSchemes.IntegratedWindowsAuthentication;
                        break;
                }

                // Start throws HttpListenerException when the prefix cannot be registered, for
                // example when the port is taken or the account lacks a URL reservation; the catch
                // below converts it.
                state.Listener.Start();
                // Arms only the first pending request; after that each RequestHandler arms the
                // next one itself.
                StartNewRequestHandler(state);

                // Polls every 200 ms and leaves as soon as KeepRunning turns false or the cancel
                // token is signaled.
                while (KeepRunning && !CancelToken.WaitHandle.WaitOne(200))
                {

                }

                // Gives requests already in progress at most 5000 ms, checked every 200 ms, to
                // finish before the listener is stopped underneath them.
                var timer = Stopwatch.StartNew();
                while (state.ExecutingRequestCount > 0 && timer.ElapsedMilliseconds < 5000)
                {
                    System.Threading.Thread.Sleep(200);
                }

            }
            catch (HttpListenerException ex)
            {
                // Always throws, replacing the listener error with a message that includes the
                // prefix and, for non-system accounts, a netsh command.
                ThrowHttpListenerListenFailed(settings.DisplayName, settings.Port, state.ServiceName, ex);
            }
            finally
            {
                if (state.Listener != null)
                {
                    try
                    {
                        // Stop ends listening and Close releases the listener; errors here are
                        // ignored so they cannot replace an exception already in flight from the
                        // try block.
                        state.Listener.Stop();
                        state.Listener.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // Cancellation is reported only after the listener has been released.
            ThrowIfCanceled();
            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>Throws an error if the integration is in an invalid state.</summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Example: Port 0 or 70000 fails this test and throws with the allowed range 1..65535
            // in the message.
            if ((this.Port < _minPort) || (IPEndPoint.MaxPort < this.Port))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_WebRequestIntegration_InvalidPortNumber, this.DisplayName, this.Port, _minPort, IPEndPoint.MaxPort);
            }

            // A path that still has variables can only be checked after substitution, which
            // OnRunVariableSubstituteAndValidate does at run time.
            if (!DynamicConcurrentDictionary.HasUnresolvedVariables(this.ServiceName)) //if we don't have any variables in the path, then we can validate the value now.
            {
                ValidateUrlPath(this.ServiceName, this.DisplayName);
                // ValidateUrl actually binds the prefix briefly, so validation also fails when the
                // port or path cannot be listened on.
                ValidateUrl(this.Port, this.ServiceName, this.DisplayName);
            }
        }
        #endregion

        #region Friend Methods

        /// <remarks>
        /// PerfMon needs separate counters for WebRequestIntegration vs. IntegrationEventDispatcher
        /// </remarks>
        internal protected override List<string> GetPerformanceCounterNames()
        {
            List<string> names = base.GetPerformanceCounterNames();
            // Adds the executing-requests counter that UpdateExecutingRequestCount keeps current.
            names.Add(ActionSDKPerformanceCounters.ExecutingWebRequests);
            return names;
        }

        /// <summary>Gets the BuiltIn variables for the WebRequestIntegration, including EventData.</summary>
		public override List<VariableInfo> GetBuiltInVariableInfoList(bool includeRuntimeVariables)
        {
            // The runtime entries below use the same names SetContextVariables fills from each
            // live request, with fixed sample values here.
            List<VariableInfo> variables = base.GetBuiltInVariableInfoList(includeRuntimeVariables);
            variables.Add(new VariableInfo("UrlPort", typeof(int), this.Port));

			if (includeRuntimeVariables)
			{
				// The event-data variables offered depend on the content type configured for
				// parsing request bodies.
				variables.AddRange(GetBuiltInEventDataVariableInfoList(this.ContentData.ContentDataType));

				variables.Add(new VariableInfo("UserAgent", typeof(string), "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2272.89 Safari/537.36"));
				variables.Add(new VariableInfo("UserHostAddress", typeof(string), "[::1]:80"));
				variables.Add(new VariableInfo("UserHostName", typeof(string), "localhost"));
				variables.Add(new VariableInfo("BodyContentType", typeof(string), "text/html"));
				variables.Add(new VariableInfo("HttpMethod", typeof(string), "GET"));

				// urlHost starts as localhost, so that value stays if Dns.GetHostName does not
				// complete and assign it.
				string urlHost = "localhost";
				Action urlHostAction = () => { urlHost = Dns.GetHostName(); };
				CancellableAction.Run(urlHostAction, null, CancellationToken.None, 1000, -1);
				// Example: ServiceName Orders gives /Integration/Orders/Execute, with the trailing
				// slash removed.
				string urlAbsolutePath = GetUrlPathPrefix(this.ServiceName).TrimEnd('/');

				variables.Add(new VariableInfo("UrlHost", typeof(string), urlHost));
				variables.Add(new VariableInfo("UrlAbsolutePath", typeof(string), urlAbsolutePath));
				variables.Add(new VariableInfo("Url", typeof(string), string.Format("http://{0}:{1}{2}", urlHost, this.Port, urlAbsolutePath)));
				variables.Add(new VariableInfo("UrlAbsoluteUri", typeof(string), string.Format("http://{0}:{1}{2}", urlHost, this.Port, urlAbsolutePath)));
				variables.Add(new VariableInfo("UrlPathAndQuery", typeof(string), urlAbsolutePath));

				variables.Add(new VariableInfo("ClientAddress", typeof(string), "::1"));
				variables.Add(new VariableInfo("ClientPort", typeof(int), 63197));
				variables.Add(new VariableInfo("HttpUserName", typeof(string), ""));
			}

            return variables;
        }

        /// <summary>Substitutes ServiceName variable and validates ServiceName (until 10.1 we also validated Port).</summary>
        void OnRunVariableSubstituteAndValidate(WebRequestIntegrationState state, VariableDictionary variableDictionary)
        {
            // settings is only used for DisplayName in validation messages.
            WebRequestIntegration settings = state.Properties;
            // Starts from the configured name; a name without variables is used as is, having been
            // checked in OnValidate.
            state.ServiceName = state.Properties.ServiceName;
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(state.ServiceName))  //NOTE: Need not lock state, since we have not yet begin to concurrently access it.
            {
                // SubstituteTwice resolves against the run's variables, and the result is checked
                // here because OnValidate skipped names that still had variables.
                state.ServiceName = variableDictionary.SubstituteTwice(state.ServiceName);
                ValidateUrlPath(state.ServiceName, settings.DisplayName);
            }
        }

        /// <summary>Gets the url prefix used by the HttpListener.</summary>
        /// <remarks>http://IP:{port}/Integration/Path</remarks>
        string GetHttpListenerUrlPrefix(int port, string path)
        {
            // Combines the wildcard host, the port and GetUrlPathPrefix; ValidateUrl and the
            // exception helper use the same format, so their messages match what OnRun binds.
            return string.Format("http://+:{0}{1}", port, GetUrlPathPrefix(path));
        }

        /// <summary>Handles a http request and sends a response.</summary>
        void RequestHandler(IAsyncResult result)
        {
            // Once stopping, the pending operation is still completed with EndGetContext so it
            // does not linger, no new handler is armed, and any error from a closed listener is
            // ignored.
            if (!this.KeepRunning || this.CancelToken.IsCancellationRequested)
            {
                try { (result.AsyncState as WebRequestIntegrationState).Listener.EndGetContext(result); }
                catch { }
                return;
            }

            // Stays false unless a response is fully written under the success rules below; the
            // finally block reports it to the trigger count either way.
            bool triggered = false;
            WebRequestIntegrationState state = result.AsyncState as WebRequestIntegrationState;
            // Starts true so Anonymous and Windows requests pass; only the Basic branch can clear
            // it.
            bool httpAuthenticationSuccessful = true;
            // Set only when the action group keeps running after the response is sent; the finally
            // block then watches it.
            Task<WaitStatus> responseAndRunActionGroupWaitTask = null;

            try
            {
                HttpListenerContext context = null;
                IntegrationActionResponse httpResponse = null;
                ImpersonationContext impersonationContext = null;
                Impersonation impersonation = null;
                VariableDictionary queryStringAndPostVariables = null;

                try
                {
                    // Completes the asynchronous accept and yields this request's context.
                    context = state.Listener.EndGetContext(result);

                    // Re-arming before any processing lets the listener accept the next request
                    // while this one runs.
                    StartNewRequestHandler(state);
                    UpdateExecutingRequestCount(state, true);

                    // Each request is recorded as a separate integration event under a new GUID.
                    MarkIntegrationEvent(System.Guid.NewGuid());

                    //Verify Authentication if applicable
                    if (state.Properties.Authentication == WebRequestAuthenticationType.Basic)
                    {
                        if ((context.User != null) && (context.User.Identity is HttpListenerBasicIdentity))
                        {
                            HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                            string domain = null;
                            string username = identity.Name;
                            int index = username.IndexOf('\\');
                            if (index >= 0)
                            {
                                domain = username.Substring(0, index);
                                username = username.Substring(index + 1);
                            }
                            impersonation = new Impersonation();
                            // A return value of 0 from LogonUser is treated as a successful logon;
                            // any other value fails authentication.
                            httpAuthenticationSuccessful = impersonation.LogonUser(domain, username, identity.Password, LogonType.Interactive) == 0;
                        }
                        else
                        {
                            // Basic authentication was requested but the request carried no Basic
                            // identity, which leads to a 401 below.
                            httpAuthenticationSuccessful = false;
                        }
                    }
                    else if (state.Properties.Authentication == WebRequestAuthenticationType.Windows)
                    {
                        WindowsIdentity identity = context.User.Identity as WindowsIdentity;
                        // The comparison ignores case, and impersonation is only set up when the
                        // caller differs from the account the process runs as.
                        if (string.Compare(identity.Name, WindowsIdentity.GetCurrent().Name, true) != 0)
                        {
                            impersonationContext = new ImpersonationContext(identity);
                        }
                    }

                    // All three checks must pass for the actions to run; otherwise httpResponse
                    // stays null and a status code is chosen below.
                    if (httpAuthenticationSuccessful
                        && IsValidHttpMethod(context.Request)
                        && IsValidHttpRequest(context.Request, GetUrlPathPrefix(state.ServiceName)))
                    {
                        // Runs while any impersonation is still active, because it is only
                        // disposed in the finally block below.
                        httpResponse = RunActionGroup(state, context, out queryStringAndPostVariables, out responseAndRunActionGroupWaitTask);
						// Set after the run so header names and values can be substituted with the
						// request's variables; a failure here is caught below and becomes a
						// Faulted response.
						SetHttpResponseHeaders(context.Response, state.Properties.ResponseHeaders, queryStringAndPostVariables);
                    }
                    else if (!httpAuthenticationSuccessful)
                    {
                        // The else-if chain repeats the checks only to pick which error to log.
                        WriteMessage(state.ActionContext, ActionMessageLevel.Error, Resources.Msg_WebRequestIntegration_FailToAuthenticate, context.Request.RemoteEndPoint);
                    }
                    else if (!IsValidHttpMethod(context.Request))
                    {
                        WriteMessage(state.ActionContext, ActionMessageLevel.Error, Resources.Msg_WebRequestIntegration_UnsupportedHttpMethod, context.Request.HttpMethod.ToUpper(), context.Request.RemoteEndPoint);
                    }
                    else if (!IsValidHttpRequest(context.Request, GetUrlPathPrefix(state.ServiceName)))
                    {
                        WriteMessage(state.ActionContext, ActionMessageLevel.Error, Resources.Msg_WebRequestIntegration_InvalidRequestUrl, context.Request.RawUrl, context.Request.RemoteEndPoint);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception still yields a response object, so the client gets a body
                    // describing the failure instead of a bare status code.
                    httpResponse = new IntegrationActionResponse() { Version = "1.0" };
                    if (this.CancelToken.IsCancellationRequested)
                    {
                        httpResponse.ActionStatus = IntegrationActionStatus.Canceled;
                        httpResponse.WaitStatus = WaitStatus.Canceled;
                    }
                    else
                    {
                        LogExceptions(state, ex);
                        httpResponse.ActionStatus = IntegrationActionStatus.Faulted;
                        httpResponse.WaitStatus = WaitStatus.Faulted;
                        httpResponse.Messages.Add(new ActionMessage() { Level = ActionMessageLevel.Error, Text = ex.FlattenMessage() });
                    }
                }
                finally
                {
                    // Ends impersonation before the response is written.
                    if (impersonation != null) { impersonation.Dispose(); }
                    if (impersonationContext != null) { impersonationContext.Dispose(); }
                }

                if (context != null)
                {
                    // A null response means the request was rejected before the actions ran.
                    if (httpResponse == null)
                    {
                        // Auth Failure, 404 Not Found, etc.
                        if (httpAuthenticationSuccessful)
                        {
                            // Authentication passed, so the method or URL was rejected.
                            context.Response.StatusCode = (int)HttpStatusCode.NotFound;  //404
                        }
                        else
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;  //401
                        }
                    }
                    else
                    {
                        // Build HTTP Response
                        try
                        {
                            // With SendResponseToClient false the client gets no body, only the
                            // default status when Close runs.
                            if (state.Properties.SendResponseToClient)
                            {
                                // A Content-Type already set, for example through ResponseHeaders,
                                // is kept; otherwise it comes from ResponseFormat.
                                if (string.IsNullOrEmpty(context.Response.ContentType))
                                {
                                    context.Response.ContentType = state.Properties.ResponseFormat.ToUserString();
                                }
                                // UTF-8 is set here and reused by the StreamWriter below, so the
                                // declared and actual encodings agree.
                                context.Response.ContentEncoding = Encoding.UTF8;
                                string stringValue;

                                stringValue = ToResponseString(httpResponse, state.Properties.ResponseFormat, state.Properties.ResponseData, queryStringAndPostVariables, this._actionResponseAsActionSummaryMessage);

								// Disposing the writer and stream flushes the body before the
								// response is closed.
								using (Stream stream = context.Response.OutputStream)
								{
									using (StreamWriter writer = new StreamWriter(stream, context.Response.ContentEncoding))
									{
										writer.Write(stringValue);
									}
								}
							}

                            // When the caller waits for completion, only RanToCompletion counts as
                            // a successful trigger; Faulted and Canceled do not.
                            if (state.Properties.SendResponseToClient && state.Properties.ResponseWaitForCompletion)
                            {
                                if (httpResponse.ActionStatus == IntegrationActionStatus.RanToCompletion)
                                {
                                    triggered = true;
                                }
                            }
                            else if (httpResponse.ActionStatus != IntegrationActionStatus.Faulted)
                            {
                                triggered = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogExceptions(state, ex);
                            // Building or writing the body failed, so the status becomes 500.
                            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;   //500
                            triggered = false; //the trigger failed, count it as such
                        }
                    }

                    // Sends whatever status and body were set and releases the connection.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                //Eat exception here to avoid ThreadPool issues.
            }
            finally
            {
                // Runs for every callback that gets past the stop check, including those that
                // failed before a context was obtained, with triggered false in that case.
                IncreaseTriggerCount(triggered);

                //Wait for RunActionGroup to complete if we are expecting late to complete.
                if (triggered && responseAndRunActionGroupWaitTask != null)
                {
                    // Only triggers already counted as successes with an action group still
                    // running are watched; a non-Completed result later changes that success into
                    // a failure.
                    responseAndRunActionGroupWaitTask.ContinueWith(ant =>
                    {
                        if (ant.Result != WaitStatus.Completed)
                        {
                            if (!this.CancelToken.IsCancellationRequested) //Don't fail the integration when the user chooses to cancel via the UI.
                            {
                                ChangeSuccessToFailureTriggerCount();
                            }
                        }
                    }, CancelToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }

                // Balances the increment made after EndGetContext so OnRun's drain loop can see
                // the request has finished.
                UpdateExecutingRequestCount(state, false);
            }

        }

        /// <summary>Serivce/Event trigger, for performance counter</summary>
        void UpdateExecutingRequestCount(WebRequestIntegrationState state, bool inc)
        {
            // Monitor.Enter with lockTaken guarantees the lock is released only if it was actually
            // acquired.
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(state.LockObj, ref lockTaken); //VERSION 10.2.0
                if (inc)
                {
                    ++state.ExecutingRequestCount;
                }
                else
                {
                    --state.ExecutingRequestCount;
                }

                // The counter and the performance counter change under the same lock, so the
                // published value matches the count.
                PerformanceCounters.SetValue(ActionSDKPerformanceCounters.ExecutingWebRequests, state.ExecutingRequestCount);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(state.LockObj);
                }
            }
        }

        /// <summary>Starts the handler again to avoid pausing the WebRequest and possibly timing out.</summary>
        void StartNewRequestHandler(WebRequestIntegrationState state)
        {
            // While stopping no new accept is armed, which lets pending callbacks drain.
            if (!this.KeepRunning || this.CancelToken.IsCancellationRequested)
            {
                return;
            }

            // BeginGetContext is only called on a listener that is still listening; each call arms
            // exactly one pending accept.
            if (!this.CancelToken.IsCancellationRequested && state.Listener.IsListening)
            {
                state.Listener.BeginGetContext(new AsyncCallback(this.RequestHandler), state);
            }
        }
        #endregion

        #region Static Public Methods

        /// <summary>Gets the expected url prefix, /Integration/{0}/Execute/, custom service names are allowed.</summary>
        public static string GetUrlPathPrefix(string path)
        {
            // Slashes at both ends are trimmed, so "/Orders/" and "Orders" both give
            // /Integration/Orders/Execute/.
            return string.Format("/Integration/{0}/Execute/", path.RemoveWhitespace().Trim('/'));
        }
        #endregion

        #region Static Private Methods

        private static bool IsValidHttpMethod(HttpListenerRequest listenerRequest)
        {
            // ToUpper makes the check case-insensitive; every method other than GET and POST, such
            // as HEAD or PUT, is rejected.
            switch (listenerRequest.HttpMethod.ToUpper())
            {
                case "GET":
                case "POST":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Determines if the received http request's url is a valid match for the integration.</summary>
        static bool IsValidHttpRequest(HttpListenerRequest listenerRequest, string urlPathPrefix)
        {
            // Trailing slashes are trimmed from both sides so /Integration/Orders/Execute/ and
            // /Integration/Orders/Execute compare equal.
            string requestUrlPath = listenerRequest.RawUrl.TrimEnd('/');

            //this.Name is actually ServiceName so that users can maintain the same url scheme after upgrading to new versions planting the name in 10.1.
            urlPathPrefix = urlPathPrefix.TrimEnd('/');
            // RawUrl keeps the client's encoding, so a prefix containing characters such as spaces
            // is retried below in URL-path-encoded form.
            if (!requestUrlPath.StartsWith(urlPathPrefix, true, System.Globalization.CultureInfo.InvariantCulture))
            {
                urlPathPrefix = System.Web.HttpUtility.UrlPathEncode(urlPathPrefix);
                if (!requestUrlPath.StartsWith(urlPathPrefix, true, System.Globalization.CultureInfo.InvariantCulture))
                {
                    return false;
                }
            }
            // After the prefix, only a query may follow: /Integration/Orders/Execute?x=1 is
            // accepted, while /Integration/Orders/Execute/extra and
            // /Integration/Orders/Execute/?x=1 are rejected.
            if (requestUrlPath.Length > urlPathPrefix.Length)
            {
                return requestUrlPath[urlPathPrefix.Length] == '?';
            }
            else
            {
                // Reached when the lengths match; the case-insensitive compare accepts an exact
                // match of the path.
                return string.Compare(requestUrlPath, urlPathPrefix, true) == 0;
            }
        }

        IntegrationActionResponse RunActionGroup(
            WebRequestIntegrationState state,
            HttpListenerContext httpListenerContext,
            out VariableDictionary contextVariableDictionary,
            out Task<WaitStatus> runActionGroupWaitTask)
        {
            // Both out values start null, so early exits hand back no context variables and no
            // task to watch.
            contextVariableDictionary = null;
            runActionGroupWaitTask = null;
            IntegrationActionResponse actionGroupWaitResponse = new IntegrationActionResponse() { Version = "1.0" };
            // WaitStatus stays None when the response is taken without waiting for the actions to
            // finish.
            actionGroupWaitResponse.WaitStatus = WaitStatus.None;
            // Each request runs its own clone, so concurrent requests never share action instances
            // or their messages.
            ActionGroup actionGroup = CloneActionGroup(state, this.Actions);
			// Parsing happens outside the try, so a malformed query or body skips the catch below
			// and surfaces in RequestHandler as a Faulted response.
			VariableDictionary queryStringAndPostVariables = GetVariablesFromHttpRequest(httpListenerContext, state.Properties.ContentData);

            try
            {
                // A fresh context merged from the shared one keeps this request's variables out of
                // the run-wide context.
                ActionContext actionContext = GetClonedActionContext(state);
                SetContextVariables(actionContext, httpListenerContext, queryStringAndPostVariables);

                // Handed back so ToResponseString and the header substitution see the variables
                // set during this run.
                contextVariableDictionary = actionContext.Variables;
                WriteEventMessage(actionContext, Resources.Msg_IntegrationEvent, this.DisplayName);
                // Starts the actions without validation; the caller either waits on them below or
                // returns at once while they keep running.
                actionGroup.Run(actionGroupWaitResponse, actionContext, validate: false,
                    taskCreationOptions: TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);

                bool expectingActionGroupResponse = false;
                if (state.Properties.SendResponseToClient)
                {
                    if (state.Properties.ResponseWaitForCompletion)
                    {
                        expectingActionGroupResponse = true;                        
                        // Blocks this request thread until the actions finish, then collects the
                        // complete response.
                        actionGroupWaitResponse.WaitStatus = actionGroup.Wait();
                        actionGroupWaitResponse = actionGroup.GetResponse(actionGroupWaitResponse) as IntegrationActionResponse;
                    }
                    else
                    {
                        actionGroupWaitResponse = actionGroup.GetResponse(actionGroupWaitResponse) as IntegrationActionResponse;
                        // Round-tripping through XML yields a separate copy, so the response sent
                        // is a snapshot that later progress of the running actions cannot change.
                        actionGroupWaitResponse = ActionResponse.FromXML<IntegrationActionResponse>(actionGroupWaitResponse.ToXml());
                    }
                    // The response action runs only when a response will be sent, and it may
                    // change the status and messages of the response passed in.
                    RunResponseAction(state, actionGroupWaitResponse, httpListenerContext, queryStringAndPostVariables);
                }

                if (!expectingActionGroupResponse)
                {
                    // Covers both the no-wait case and SendResponseToClient false; RequestHandler
                    // attaches a continuation to this task.
                    runActionGroupWaitTask = Task.Factory.StartNew<WaitStatus>(() => actionGroup.Wait(), CancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
            catch (InvalidIntegrationActionException ex)
            {
                // During cancellation the exception is neither logged nor copied into
                // LastErrorMessage.
                if (!CancelToken.IsCancellationRequested) //Do not log and exception that was triggered due to cancel, becase we are simply shutting down.
                {
                    LogExceptions(state, ex);
                    actionGroupWaitResponse.LastErrorMessage = ex.Message;
                }

                actionGroupWaitResponse.WaitStatus = WaitStatus.Faulted;
                actionGroupWaitResponse = actionGroup.GetResponse(actionGroupWaitResponse) as IntegrationActionResponse;
                // Set after GetResponse so the Faulted status is not replaced by whatever the
                // group reports.
                actionGroupWaitResponse.ActionStatus = IntegrationActionStatus.Faulted;
            }
            finally
            {
                // An error message from the catch above takes precedence; otherwise the group's
                // own last error is used.
                if (string.IsNullOrEmpty(actionGroupWaitResponse.LastErrorMessage))
                {
                    actionGroupWaitResponse.LastErrorMessage = actionGroup.LastErrorMessage;
                }

                // Messages are cleared after the response has collected them, so they do not
                // accumulate on the clone.
                actionGroup.MessageCollection.Clear();
                actionGroup.Actions.ForEach(item => { item.MessageCollection.Clear(); });
            }

            return actionGroupWaitResponse;
        }

        /// <summary>Converts the IntegrationActionResponse to the correct string based on the ResponseFormat.</summary>
        static string ToResponseString(IntegrationActionResponse actionResponse, ResponseFormat responseFormat, DataTarget responseData, VariableDictionary afterRunContextVariables, bool writeIntegrationActionResponseAsMessage)
        {
            // Without ResponseData the body is empty.
            if (responseData == null)
            {
                return string.Empty;
            }

			// Only an inline value equal to the marker literal produces an action summary; a file
			// target or any other value is rendered normally.
			if (!responseData.IsFile && (string)responseData.Value == "%__internal_ActionSummaryVariable_{271E0413-7AD2-4B56-BB47-701D8702C5E8}__%")
			{
				WebRequestIntegrationResponseActionSummary actionSummary = new WebRequestIntegrationResponseActionSummary();
				actionSummary.Version = actionResponse.Version;
				actionSummary.Status = actionResponse.ActionStatus.ToString();
				actionSummary.WaitStatus = actionResponse.WaitStatus.ToString();
				actionSummary.Validated = actionResponse.Validated;
				actionSummary.Messages = new List<ActionMessage>();
				// Gathers messages from the response and every nested action response into one
				// flat list.
				actionResponse.ForEachActionResponseRecursively
				(
					response =>
					{
						actionSummary.Messages.AddRange(response.Messages);
					}
				);

				// A run that failed without messages still reports its last error, as an
				// Error-level message.
				if (actionSummary.Messages.Count == 0 && !string.IsNullOrWhiteSpace(actionResponse.LastErrorMessage))
				{
					actionSummary.Messages.Add(new ActionMessage() { Text = actionResponse.LastErrorMessage, Level = ActionMessageLevel.Error });
				}
				if (writeIntegrationActionResponseAsMessage)
				{
					actionSummary.Messages.Add
					(
						new ActionMessage()
						{
							Text = (responseFormat == ResponseFormat.Json) ? actionResponse.ToJson() : actionResponse.ToXml(),
							Level = ActionMessageLevel.Trace
						}
					);
				}
				// Json produces JSON and every other format uses the XML serializer.
				return (responseFormat == ResponseFormat.Json) ? actionSummary.ToJson() : Serializer.ToString(actionSummary);
			}

			// Example: the default %Response% is substituted using the variables captured after
			// the run.
			return responseData.ToStringValue(afterRunContextVariables);
        }

        /// <summary>Outputs an error if we cannot bind the url.</summary>
        void ValidateUrl(int port, string path, string displayName)
        {
            // Proves the prefix can be registered by starting and stopping a throwaway listener.
            HttpListener listener = null;
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(GetHttpListenerUrlPrefix(port, path));
                listener.Start();
                listener.Stop();
            }
            catch (Exception ex)
            {
                // Any failure, not only HttpListenerException, becomes the informative
                // listen-failed exception.
                ThrowHttpListenerListenFailed(displayName, port, path, ex);
            }
            finally
            {
                if (listener != null)
                {
                    // Abort releases the listener even when Start failed partway.
                    listener.Abort();
                }
            }
        }

        static string GetFullyQualifiedDomainName()
        {
            try
            {
                // When the domain name is empty, Contains returns true and the host name comes
                // back unchanged.
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostname = Dns.GetHostName();
                if (!hostname.Contains(domainName))
                {
                    // A dot and the domain are appended only when the host name does not already
                    // contain it.
                    hostname += "." + domainName;
                }
                return hostname;
            }
            catch
            {
                // Any lookup failure yields an empty string instead of an exception.
                return string.Empty;
            }
        }

        private void SetContextVariables(ActionContext actionContext, HttpListenerContext context, VariableDictionary queryStringVariables)
        {
            //Set BuiltIn variables here
            actionContext.Variables["EventDate"] = System.DateTime.Now.ToString("M/d/yyyy");
            // Month/day/four-digit-year and 24-hour time, with no leading zero on month, day or
            // hour.
            actionContext.Variables["EventTime"] = System.DateTime.Now.ToString("H:mm:ss");

            HttpListenerRequest request = context.Request;

			// Store Header info in Web Request Trigger
            if (!string.IsNullOrWhiteSpace(request.UserAgent))
            {
				// Blank header values are skipped, so the variable keeps whatever value the cloned
				// context already had.
				actionContext.Variables["UserAgent"] = request.UserAgent;
            }
            if (!string.IsNullOrWhiteSpace(request.UserHostAddress))
            {
				actionContext.Variables["UserHostAddress"] = request.UserHostAddress;
            }
            if (!string.IsNullOrWhiteSpace(request.UserHostName))
            {
				actionContext.Variables["UserHostName"] = request.UserHostName;
            }
            if (!string.IsNullOrWhiteSpace(request.ContentType))
            {
				actionContext.Variables["BodyContentType"] = request.ContentType;
            }
            if (!string.IsNullOrWhiteSpace(request.HttpMethod))
            {
				actionContext.Variables["HttpMethod"] = request.HttpMethod;
            }

            Uri url = request.Url;
            if (url != null)
            {
				// Url uses Uri.ToString, while UrlAbsoluteUri below is the escaped absolute form.
				actionContext.Variables["Url"] = url.ToString();
                if (!string.IsNullOrWhiteSpace(url.Host))
                {
					actionContext.Variables["UrlHost"] = url.Host;
                }
                if (!string.IsNullOrWhiteSpace(url.AbsolutePath))
                {
					actionContext.Variables["UrlAbsolutePath"] = url.AbsolutePath;
                }
                if (!string.IsNullOrWhiteSpace(url.AbsoluteUri))
                {
					actionContext.Variables["UrlAbsoluteUri"] = url.AbsoluteUri;
                }
				actionContext.Variables["UrlPort"] = url.Port; // Do not force the value to be not emtpy/null.
                if (!string.IsNullOrWhiteSpace(url.PathAndQuery))
                {
					actionContext.Variables["UrlPathAndQuery"] = url.PathAndQuery;
                }
            }

            IPEndPoint endpoint = request.RemoteEndPoint;
            if (endpoint != null && endpoint.Address != null)
            {
				// Client address and port are set only when the remote endpoint and its address
				// are known.
				actionContext.Variables["ClientAddress"] = endpoint.Address.ToString();
				actionContext.Variables["ClientPort"] = endpoint.Port; // Do not force the value to be not emtpy/null.
            }

            if (context.User != null && context.User.Identity != null && !string.IsNullOrWhiteSpace(context.User.Identity.Name))
            {
				// Filled for Basic or Windows authentication when the identity has a name; an
				// anonymous request leaves it as it was.
				actionContext.Variables["HttpUserName"] = context.User.Identity.Name;
            }

			// Merged last, after all built-in values have been set.
			actionContext.Variables.MergeFrom(queryStringVariables);
        }

		private static VariableDictionary GetVariablesFromHttpRequest(HttpListenerContext httpListenerContext, ContentData contentData)
		{
			// Any method other than GET takes the body branch; only GET and POST get this far
			// after IsValidHttpMethod.
			if (httpListenerContext.Request.HttpMethod.ToUpper() == "GET")
			{
				//Capture all Querystring Variables
				if (string.IsNullOrWhiteSpace(httpListenerContext.Request.Url.Query))
				{
					// A request without a query gets no InitialEventData or EventData variables
					// from this method.
					return new VariableDictionary();
				}
				
				NameValueCollection parameters = HttpUtility.ParseQueryString(httpListenerContext.Request.Url.Query);
				VariableDictionary queryStringVariables = new VariableDictionary();

				// The query without its leading question mark is stored under both names, for
				// example a=1&b=2.
				queryStringVariables.Add("InitialEventData", httpListenerContext.Request.Url.Query.TrimStart('?'));
				queryStringVariables.Add("EventData", httpListenerContext.Request.Url.Query.TrimStart('?'));

				foreach (string key in parameters)
				{
					// ParseQueryString gives a null key for a bare value such as ?abc, which is
					// rejected as malformed.
					if (string.IsNullOrWhiteSpace(key))
					{
						throw new Exception(string.Format(Resources.Msg_WebRequestIntegration_GetQueryStringNotInCorrectFormat, httpListenerContext.Request.Url.Query, httpListenerContext.Request.RemoteEndPoint));
					}

					string[] parameterValues = parameters.GetValues(key);

					// Keys can have multiple values; NC 11 uses this to pass a list of files that were exported.
					queryStringVariables[key] = string.Join(",", parameterValues);
				}

				return queryStringVariables;
			}
			else
			{
				//Capture POST Data in variables (if specified).
				HttpListenerRequest request = httpListenerContext.Request;
				string postData;
				// The body is read completely with the encoding the request declares.
				using (System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
				{
					postData = reader.ReadToEnd();
				}

				VariableDictionary postDataQueryStringVariables = new VariableDictionary();
				// The raw body is kept under both names before ContentData parses it into further
				// variables.
				postDataQueryStringVariables.Add("InitialEventData", postData);
				postDataQueryStringVariables.Add("EventData", postData);
				try
				{
					// Parsed variables are named from the base name EventData according to the
					// configured content type.
					contentData.SaveToVariables(postData, postDataQueryStringVariables, "EventData");
				}
				catch (Exception ex)
				{
					string postDataTooLong;
					// Example: a 45-character body shows its first 30 characters followed by ...
					// in the error message.
					if (postData.Length > 30)
					{
						postDataTooLong = postData.Substring(0, 30) + "...";
					}
					else
					{
						postDataTooLong = postData;
					}

					throw new Exception(string.Format(Resources.Msg_WebRequestIntegration_PostDataNotInCorrectFormat, postDataTooLong, contentData.ContentDataType.ToUserString(), ex.FlattenMessage()));
				}

				return postDataQueryStringVariables;
			}

		}

		private void RunResponseAction(WebRequestIntegrationState state, IntegrationActionResponse integrationActionResponse, HttpListenerContext context, VariableDictionary queryStringVariables)
        {
            // Without a configured response action the response is left unchanged.
            if (this.ResponseAction == null)
            {
                return;
            }
            // Uses its own cloned context with the same request variables as the main run.
            ActionContext actionContext = GetClonedActionContext(state);
            SetContextVariables(actionContext, context, queryStringVariables);

            //Variables unique for Response action
            actionContext.Variables["Response"] = integrationActionResponse;

            // Cloned under the state lock, like the main action group, so concurrent requests do
            // not share it.
            ActionGroup responseActionGroup = CloneActionGroup(state, this.ResponseAction);
            ActionGroupResponse responseActionGroupResponse = null;

            try
            {
                // Runs on this thread under the integration's cancel token, then waits for
                // completion.
                responseActionGroup.RunSynchronously(CancelToken, actionContext);
                responseActionGroup.Wait();
                // Only Faulted and Canceled override the response status; any other outcome leaves
                // the main run's status as it was.
                if (responseActionGroup.Status == IntegrationActionStatus.Faulted)
                {
                    integrationActionResponse.ActionStatus = IntegrationActionStatus.Faulted;
                    integrationActionResponse.WaitStatus = WaitStatus.Faulted;
                }
                if (responseActionGroup.Status == IntegrationActionStatus.Canceled)
                {
                    integrationActionResponse.ActionStatus = IntegrationActionStatus.Canceled;
                    integrationActionResponse.WaitStatus = WaitStatus.Canceled;
                }
            }
            catch (Exception ex)
            {
                // An exception during cancellation is reported as Canceled without logging; any
                // other exception is logged and marks the response Faulted.
                if (CancelToken.IsCancellationRequested)
                {
                    integrationActionResponse.ActionStatus = IntegrationActionStatus.Canceled;
                    integrationActionResponse.WaitStatus = WaitStatus.Canceled;
                }
                else
                {
                    LogExceptions(state, ex);
                    integrationActionResponse.ActionStatus = IntegrationActionStatus.Faulted;
                    integrationActionResponse.WaitStatus = WaitStatus.Faulted;
                }
            }
            finally
            {
                if (responseActionGroupResponse == null)
                {
                    // Collected in the finally block so messages are added even when the run
                    // threw.
                    responseActionGroupResponse = responseActionGroup.GetResponse(null) as ActionGroupResponse;
                }
                if (responseActionGroupResponse != null)
                {
                    if (responseActionGroupResponse.Messages.Count > 0)
                    {
                        // Group-level messages come first, then the messages of each child action
                        // response.
                        integrationActionResponse.Messages.AddRange(responseActionGroupResponse.Messages);
                    }
                    foreach (ActionResponse resp in responseActionGroupResponse.ActionResponses)
                    {
                        integrationActionResponse.Messages.AddRange(resp.Messages);
                    }
                }
            }
        }

        ActionGroup CloneActionGroup(WebRequestIntegrationState state, ActionGroup srcActions)
        {
            bool lockTaken = false;
            ActionGroup result;
            try
            {
                // Cloning reads the shared source action group, so it is done under the state
                // lock.
                System.Threading.Monitor.Enter(state.LockObj, ref lockTaken); //VERSION 10.2.0

                result = srcActions.Clone() as ActionGroup;
                // The clone reports messages from Info level up and points back to this
                // integration as its parent.
                result.MessagingEnabled = true;
                result.MinimumMessageLevel = ActionMessageLevel.Info;
                result.ParentGUID = base.GUID;
                result.Parent = this;
				result.SourceReplica = srcActions;

				// Each cloned action takes the integration's cancel token and keeps a link to the
				// source action with the same GUID.
				result.ForEach(action =>
				{
					action.CancelToken = this.CancelToken;
					action.MessagingEnabled = true;
					action.MinimumMessageLevel = ActionMessageLevel.Info;
                    action.SourceReplica = srcActions.Find(action.GUID);
				});
			}
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(state.LockObj);
                }
            }
            return result;
        }

        ActionContext GetClonedActionContext(WebRequestIntegrationState state)
        {
            bool lockTaken = false;
            ActionContext result;
            try
            {
                // The shared run context is read under the lock while being copied into a new
                // context.
                System.Threading.Monitor.Enter(state.LockObj, ref lockTaken); //VERSION 10.2.0

                result = new ActionContext();
                result.MergeFrom(state.ActionContext);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(state.LockObj);
                }
            }
            return result;
        }

        /// <remarks>VERSION 10.2.0, thread safe Integration.LogExceptions</remarks>
        void LogExceptions(WebRequestIntegrationState state, Exception exception)
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(state.LockObj, ref lockTaken); //VERSION 10.2.0
                // The base logger is called with a null context, one exception at a time across
                // all request threads.
                base.LogExceptions(null, exception);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(state.LockObj);
                }
            }
        }

        /// <summary>Validates the Url Path ServiceName to ensure that it conforms to the expected syntax: /Path/To/Resource.</summary>
        /// <param name="path">A value to be used as the ServiceName (FormerlyUrlPath).</param>
        private void ValidateUrlPath(string path, string displayName)
        {
            // Empty or whitespace paths are rejected before any URL is built.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_WebRequestIntegration_InvalidUrlPath, displayName, path);
            }

            string url = string.Format("http://localhost{0}", GetUrlPathPrefix(path));
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_WebRequestIntegration_InvalidUrlPath, displayName, path);
            }
        }

        /// <summary>Parses the http headers and outputs them onto the http response.</summary>
		internal static void SetHttpResponseHeaders(HttpListenerResponse httpListenerResponse, Dictionary<string, string> headers, VariableDictionary variables)
        {
            // With no headers configured nothing is added.
            if (headers != null)
            {
                string value;
                foreach (string name in headers.Keys)
                {
                    value = headers[name];
                    try
                    {
                        // Both name and value are substituted twice with the request's variables
                        // before being added.
                        httpListenerResponse.Headers.Add(variables.SubstituteTwice(name), variables.SubstituteTwice(value));
                    }
                    catch (Exception ex)
                    {
                        // Any error from Headers.Add, such as an invalid name or value, is
                        // reported with the header's raw value and name.
                        throw new InvalidIntegrationActionException(Resources.Msg_SendWebRequestAction_InvalidHttpHeader, value, name, ex.Message);
                    }
                }
            }
        }

        /// <summary>Throws an informative exeption explaining that we cannot listen on the specified port & service name.</summary>
        void ThrowHttpListenerListenFailed(string displayName, int port, string path, Exception ex)
        {
            // The prefix in the message is built the same way OnRun and ValidateUrl build the one
            // they bind.
            string urlPath = GetHttpListenerUrlPrefix(port, path);
            // The LocalSystem account gets its own message without the netsh suggestion.
            if (WindowsIdentity.GetCurrent().IsSystem)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_WebRequestIntegration_UrlListenFailed_SystemAccount, displayName, urlPath, ex.Message);
            }
            
            //The recommended syntax: http://+:81/VegaService. It's preferred because it listens on all IPs, which is more flexible than 'localhost', which only listens on the loop back adapter.
            string netshAdd = string.Format("netsh http add urlacl url=http://+:{0}/Integration user={1}", port, WindowsIdentity.GetCurrent().Name);
            
            throw new InvalidIntegrationActionException(Resources.Msg_WebRequestIntegration_UrlListenFailed, displayName, urlPath, netshAdd, ex.Message);
        }
        #endregion
    }
}
