using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

using Seagull.Framework.Utility;
using Seagull.Repository;
using Seagull.Services.PrintScheduler;

namespace Seagull.Integrations.Actions
{
	/// <summary>
	/// Specifies the properties of a BarTender 'Start' batch (.BTW) action.
	/// </summary>
	[Serializable, XmlRoot("BarTenderBatchAction")]
	public class BarTenderBatchAction : PrintActionBase
	{
		#region Class Data
		
		/// <summary>
		/// With no resolver, external DTDs and entities named in the script are not fetched while
		/// loading.
		/// </summary>
		private XmlDocument _doc = new XmlDocument { XmlResolver = null }; // The script build

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the BarTenderBatchAction class.
		/// </summary>
		public BarTenderBatchAction() : base()
		{
			InitializeProperties_BarTenderBatchAction();
		}

		/// <summary>
		/// Sets the default property values of the BarTenderBatchAction.
		/// </summary>
		public void InitializeProperties_BarTenderBatchAction()
		{
			//Set Action Default Values
			PrintServer = string.Empty;
			CloseDocumentsAfterCompletion = true;
			PollingSleepTime = 1000;
			BatchXml = new DataTarget();
			BatchScriptTimeout = -1;
			Name = Seagull.Integrations.Properties.Resources.DefaultValue_PrintBatchAction_Name;
			TypeName = MakeActionTypeName(Name);
			IsInteractive = false;
			ResendFailedJobs = true;
			MaximumRetriesOnEngineFailure = 1;
			PrintResponseVariable = "Response";
		}

		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the BarTender print batch data target.
		/// </summary>
		[XmlElement]
		public DataTarget BatchXml { get; set; }

		/// <summary>
		/// Gets or sets the print server name.
		/// </summary>
		[DefaultValue("")]
		[XmlAttribute]
		public string PrintServer { get; set; }

		/// <summary>
		/// Gets or sets the name of the print response variable.
		/// </summary>
		[DefaultValue("Response")]
		[XmlAttribute]
		public string PrintResponseVariable { get; set; }

		/// <summary>
		/// Gets or sets the print scheduler task timeout.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(0)]
		public int BatchScriptTimeout { get; set; }

		/// <summary>
		/// Gets or sets whether BarTender documents should be closed after completion.
		/// </summary>
		[DefaultValue(true)]
		[XmlAttribute]
		public bool CloseDocumentsAfterCompletion { get; set; }

		/// <summary>
		/// Gets or sets the task state polling schedule (in milliseconds).
		/// </summary>
		[DefaultValue(1000)]
		[XmlAttribute]
		public int PollingSleepTime { get; set; }

		/// <summary>
		/// Gets or sets whether the upcoming print schedule task is interactive.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(false)]
		public bool IsInteractive { get; set; }

		/// <summary>
		/// Gets or sets the the maximum number of engine failure retries.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(1)]
		public int MaximumRetriesOnEngineFailure { get; set; }

		/// <summary>
		/// Gets or sets whether to retry jobs that failed.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(true)]
		public bool ResendFailedJobs { get; set; }
		#endregion

		#region Methods

		protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
		{
			ThrowIfCanceled();

			BarTenderBatchAction btAction = actionProperties as BarTenderBatchAction;

			if (btAction == null)
			{
				throw new ArgumentNullException("The BtBatchAction can not be null");
			}

			// Substitute any found variables
			string bt = btAction.BatchXml.ToStringValue(actionContext.Variables, this.CancelToken);

			char[] filter = new char[] { '\r', '\n', '\t' };
			// LoadXml replaces all content left in _doc by an earlier run, and it throws on a
			// malformed script before anything is sent to the scheduler.
			btAction._doc.LoadXml(CharacterAssistantConverter.EscapeControlChars(bt, filter, true));

			// Look for the repository folder we are running
			RepositoryFolder folder = GetDefultBtwDocumentFolder(actionContext.Variables, btAction.BatchXml.DataSystem as FileDataSystem);

			// When no folder is found, the substituted text is sent exactly as it is and Format
			// paths stay relative.
			if (folder != null)
			{
				// Replace relative paths with absolute via find/replace
				var nodes = btAction._doc.GetElementsByTagName("Format");
				foreach (XmlNode n in nodes)
				{
					n.InnerText = Seagull.Repository.Path.ConvertToExistingRootedPath(n.InnerText, folder);
				}

				// Re-form
				bt = btAction._doc.InnerXml;
			}

			// Get print server address connect and instance.
			var printServer     = GetPrintServerAddress(btAction.PrintServer);
			// Variables in the server name are resolved only after the empty-name default is
			// applied.
			printServer         = actionContext.Variables.Substitute(printServer);
			var printAddress    = new SimpleAddressParser(printServer);

			// Execute the print scheduler
			var response = actionContext.Response;
			var pra = new BtXmlAction();
			{
				pra.CloseDocumentsAfterCompletion	= btAction.CloseDocumentsAfterCompletion;
				pra.XmlString						= bt;
				// The value is in milliseconds, so the default 1000 polls once per second.
				pra.PollingSleepTime				= TimeSpan.FromMilliseconds(btAction.PollingSleepTime);
				pra.ID								= this.GUID;
				pra.Name							= this.Name;
				pra.ServerName						= printAddress.ServerName;
				pra.IsInteractiveTask				= btAction.IsInteractive;
				pra.InteractiveUserName				= GetInteractiveUser();
				pra.UseImpersonation				= true;

				// A port of 0 means none was given, so the port already set on the scheduler
				// action is kept.
				if (printAddress.ServerPort != 0)
					pra.PortNumber = printAddress.ServerPort;

				// The instance name is set only when one was given.
				if (!string.IsNullOrWhiteSpace(printAddress.InstanceName))
					pra.InstanceName = printAddress.InstanceName;

				// Set the number of in-engine retries
				pra.MaximumRetriesOnEngineFailure =
					ResendFailedJobs ? MaximumRetriesOnEngineFailure : 0;

				// Run the thing, passing through our cancellation token (if we have one)
				pra.Run(this.CancelToken);
				// Submitted is set as soon as the task is running. It stays the final status when
				// the action does not wait.
				PrintActionBase.SetResultStatus(actionContext, PrintActionResult.Submitted);

				// The response outputs are cleared before any waiting, so a run that does not wait
				// or that ends early never leaves an earlier run's response behind.
				actionContext.Variables.PrintJobMessages = new System.Collections.Generic.List<PrintMessage>();
				actionContext.Variables["Response"] = string.Empty;
				actionContext.Variables["Response"] = string.Empty;
				response.Result.Properties["Response"] = string.Empty;
				
				// Without waiting, the action ends with status Submitted. A timeout of zero or
				// less, including the default of -1, waits with no limit.
				if (btAction.WaitForCompletion)
				{
					// Wait for the task to complete
					if (btAction.BatchScriptTimeout > 0)
					{
						// Wait with timeout value
						var timeoutMessage = string.Format(Properties.Resources.Msg_BarTenderBatchAction_TimedOut, ((float)btAction.BatchScriptTimeout / 1000.0).ToString());

						// The timeout is in milliseconds. For example, 30000 waits 30 seconds and
						// the message shows "30".
						if (!pra.Wait(btAction.BatchScriptTimeout))
						{
							// The Timeout status is recorded before the exception is thrown, so it
							// remains the action's result. With IgnoreErrors set, the task is not
							// cancelled and keeps running on the server.
							PrintActionBase.SetResultStatus(actionContext, PrintActionResult.Timeout);

							// Cancel task if requested
							if (!btAction.IgnoreErrors)
							{
								pra.Cancel();
							}

							throw new ActionException(timeoutMessage);
						}
					}
					else
					{
						// Wait indefinitely
						pra.Wait(this.CancelToken);
					}

					// An indefinite wait can also end by cancellation. This throws before Result
					// is read.
					this.CancelToken.ThrowIfCancellationRequested();

					// Hold the response received
					BtXmlResult res = pra.Result;					
					actionContext.Variables["Response"] = res.XmlResponse;
					actionContext.Variables["Response"] = res.XmlResponse;
					response.Result.Properties["Response"] = res.XmlResponse;

					if (!string.IsNullOrWhiteSpace(btAction.PrintResponseVariable))
					{
						actionContext.Variables[PrintResponseVariable] = res.XmlResponse;
						response.Result.Properties[PrintResponseVariable] = res.XmlResponse;
					}

					// Set action result
					PrintActionBase.SetResultStatus(actionContext, PrintActionBase.GetPrintActionResultFromStatus(res.Status));
					// The message is resolved before the switch, so the Failed case has text to
					// report.
					string message = ResultMessageHandling(actionContext, res, new string[] { string.Format(Seagull.Integrations.Properties.Resources.Msg_BarTenderBatchAction_PrintScheduler_Exception, printServer) });

					// Abort the action if required - nothing further to say
					switch (res.Status)
					{
						case Seagull.Services.PrintScheduler.ActionStatus.Failed:
							// Report and error if we failed
							string messageString = string.IsNullOrEmpty(message) ? string.Empty : message;

							// When the scheduler supplies an exception, its "code : message" text
							// replaces the handled message.
							if (res.Exception != null)
							{
								var schedulerException = res.Exception as Seagull.Services.PrintScheduler.ActionException;

								messageString = schedulerException != null ? schedulerException.ErrorCode.ToString() + " : " + schedulerException.Message : res.Exception.Message;
							}

							throw new ActionException(Properties.Resources.Msg_Action_GeneralFailure, DisplayName, messageString);

						// A timeout reported by the scheduler is logged as a warning and does not
						// fail the action.
						case Seagull.Services.PrintScheduler.ActionStatus.Timeout:
							// Report a timeout
							WriteMessage(actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_BarTenderBatchAction_TimedOut, ((float)btAction.BatchScriptTimeout / 1000.0).ToString());
							break;

						case Seagull.Services.PrintScheduler.ActionStatus.Succeeded:
							WriteMessage(actionContext, ActionMessageLevel.Info, Properties.Resources.Msg_BarTenderBatchAction_Succesful, DisplayName);
							break;

						// A cancellation on the scheduler side surfaces as
						// OperationCanceledException.
						case Seagull.Services.PrintScheduler.ActionStatus.Cancelled:
							throw new OperationCanceledException();
					}
				}
			}

			// The base step runs only when no exception was thrown above.
			return base.OnRun(actionContext, actionProperties);
		}

		protected override void OnValidate()
		{
			// Perform base validation, includes the base action validation stuff.
			base.OnValidate();

			// Validate the BatchXml component.
			try
			{
				// An ArgumentNullException means BatchXml is not set. Any other exception means it
				// is invalid, and its message is passed on.
				DataTarget.Validate(this.BatchXml);
			}
			catch(ArgumentNullException)
			{
				throw new InvalidIntegrationActionException(Properties.Resources.Msg_BarTenderBatchAction_BatchXmlNotDefined, this.DisplayName);
			}
			catch(Exception ex)
			{
				throw new InvalidIntegrationActionException(Properties.Resources.Msg_BarTenderBatchAction_BatchXmlIsInvalid, this.DisplayName, ex.Message);
			}
		}

		public override System.Collections.Generic.List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
		{
			var generatedVariables = base.GetOutputVariableInfoList(false);
			// With unconditional set, the outputs that only a waiting run produces are listed
			// anyway. PrintJobStatus is always listed.
			if (WaitForCompletion || unconditional)
			{
				if (!string.IsNullOrWhiteSpace(PrintResponseVariable))
					generatedVariables.Add(new VariableInfo(PrintResponseVariable, typeof(string)));
				generatedVariables.Add(new VariableInfo("Response", typeof(string)));
				generatedVariables.Add(new VariableInfo("Response", typeof(string)));
				generatedVariables.Add(new VariableInfo("PrintJobMessages", typeof(System.Collections.Generic.List<PrintMessage>)));
			}
			generatedVariables.Add(new VariableInfo("PrintJobStatus", typeof(PrintActionResult)));
			return generatedVariables;
		}

		#region Helpers

		private string GetPrintServerAddress(string printServer)
		{
			// A null or empty name selects the local machine.
			if (string.IsNullOrEmpty(printServer))
			{
				return Environment.MachineName;
			}

			return PrintServer;
		}

		#endregion

		#endregion
	}
}
