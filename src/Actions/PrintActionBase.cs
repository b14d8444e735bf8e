using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;
using Seagull.Repository;
using Seagull.Services.PrintScheduler;

namespace Seagull.Integrations.Actions
{
	/// <summary>
	/// Base class for an Integration Action that prints.
	/// </summary>
	[Serializable]
	public class PrintActionBase : IntegrationAction
	{
		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public PrintActionBase()
		{
			// These defaults match the DefaultValue(false) attributes, so XmlSerializer leaves
			// these attributes out unless they are set to true.
			this.ReturnPrintData = false;
			this.ReturnPrintSummary = false;
            this.ReturnLabelData = false;
            this.ReturnChecksum = false;
			this.Asynchronous = false;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets a value that indicates whether to block the workflow until the print scheduler has completed the requested action.
		/// </summary>
		[XmlIgnore]
		public bool WaitForCompletion
		{
			// This property is XmlIgnore and only inverts Asynchronous, so only Asynchronous is
			// persisted.
			get { return !Asynchronous; }
			set { Asynchronous = !value; }
		}
		#endregion

		#region Actions Properties

		/// <summary>
		/// Should the action return print data?
		/// </summary>
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnPrintData { get; set; }

		/// <summary>
		/// Should the action return a print summary?
		/// </summary>
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnPrintSummary { get; set; }

        /// <summary>
        /// Should the action return label data?
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool ReturnLabelData { get; set; }

        /// <summary>
        /// Should the action return checksum data?
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool ReturnChecksum { get; set; }

		/// <summary>
		/// Should the action return immediately after submitting the print job for execution?
		/// </summary>
		[XmlAttribute, DefaultValue(false)]
        public bool Asynchronous { get; set; }

		#endregion

		#region Actions Helper Methods

		/// <summary>
		/// Sets the result status.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <param name="resultStatus">The result status.</param>
		protected static void SetResultStatus(ActionContext result, PrintActionResult resultStatus)
		{
			// The status is written both to the workflow variables and to the response properties,
			// and both must be kept in step.
			result.Variables["PrintJobStatus"] = resultStatus;
			result.Response.Result.Properties["PrintJobStatus"] = resultStatus;
		}

		/// <summary>
		/// Adds the result response message.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <param name="message">The message.</param>
		protected static void AddResultResponseMessage(ActionContext result, PrintMessage message)
		{
			// Appends to the existing PrintJobMessages variable, which this method does not
			// create, and also to the response list.
			result.Variables["PrintJobMessages"].Add(message);
			result.Response.Result.PrintJobMessages.Add(message);
		}

		/// <summary>
		/// Gets the print action result from status.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <returns></returns>
		protected static PrintActionResult GetPrintActionResultFromStatus(ActionStatus status)
		{
			switch (status)
			{
				case ActionStatus.Canceled:
					return PrintActionResult.Canceled;
				case ActionStatus.Queued:
				// These statuses mean the job was accepted but has not finished, so they map to
				// Submitted.
				case ActionStatus.PrepbookIssued:
					return PrintActionResult.Submitted;
				case ActionStatus.Printed:
					return PrintActionResult.Success;
				case ActionStatus.Failed:
				case ActionStatus.Exception:
					return PrintActionResult.Failure;
				case ActionStatus.Timeout:
					return PrintActionResult.Timeout;
			}

			// Any status not listed above is treated as Failure.
			return PrintActionResult.Failure;
		}

		protected static RepositoryFolder GetDefultBtwDocumentFolder(VariableDictionary variables, FileDataSystem fileDataSystem)
		{
            // Check that we have some variables
            if (variables == null)
                return null;

            try
            {
                // When a data file is given, only its directory is tried. If that path is blank,
                // the IntegrationFileFolder variable is not used as a fallback.
                if (fileDataSystem != null && fileDataSystem.File != null)
                {
                    // Get the folder path of the BtwDocument document from the DataFile
                    string path = Seagull.Repository.Path.GetDirectory(variables.SubstituteTwice(fileDataSystem.File.Path));
                    if (!string.IsNullOrWhiteSpace(path) && fileDataSystem.File.File != null)
                    {
                        // Return a reference to that folder...
                        return RepositoryFolder.FromPath(path, fileDataSystem.File.File.Settings);
                    }
                }
                else
                {
                    // Check if there is an integration worker file folder specified.
                    string integrationWorkFolder = variables["IntegrationFileFolder"] as string;
                    if (!string.IsNullOrWhiteSpace(integrationWorkFolder))
                    {
                        // A folder taken from IntegrationFileFolder allows unpublished files,
                        // revision reads and revision number increments.
                        return RepositoryFolder.FromPath(integrationWorkFolder, new RepositorySettings()
                        {
                            Librarian = new LibrarianSettings()
                            {
                                AllowRevisionNumberIncrement = true,
                                AllowUnpublishedFiles = true,
                                AllowRevisionRead = true
                            }
                        });
                    }
                }
            }
            catch
            {
            }

            // Returns null when no folder can be resolved or when resolving it throws.
            return null;
		}

        protected string ResultMessageHandling(ActionContext result, BtXmlResult btXmlResults, params string[] exceptionMessage)
        {
            // Only PrintAction instances skip the throw below; every other subclass aborts on the
            // first message whose Category is "PrintAction".
            bool evaluateHandleExceptions = this is PrintAction;
            string printActionLogicErrorMessage = null;

            foreach (Seagull.Services.PrintScheduler.ActionMessage actionMessage in btXmlResults.Messages)
            {
                // Add this message to the workflow result.
                PrintMessage message = PrintAction.FromServiceMessage(actionMessage);
                AddResultResponseMessage(result, message);

                // See if we got an error.
                if (message.Severity == PrintMessageSeverity.Error)
                    printActionLogicErrorMessage = message.Text;

                ActionMessageLevel messageLevel;

                // Debug and None are logged as Info, as are any unlisted severities.
                switch (actionMessage.Severity)
                {
                    case Seagull.Services.PrintScheduler.ActionMessage.MessageSeverity.Debug:
                    case Seagull.Services.PrintScheduler.ActionMessage.MessageSeverity.Information:
                    case Seagull.Services.PrintScheduler.ActionMessage.MessageSeverity.None:
                        messageLevel = ActionMessageLevel.Info;
                        break;
                    case Seagull.Services.PrintScheduler.ActionMessage.MessageSeverity.Warning:
                        messageLevel = ActionMessageLevel.Warning;
                        break;
                    case Seagull.Services.PrintScheduler.ActionMessage.MessageSeverity.Error:
                        messageLevel = ActionMessageLevel.Error;
                        break;
                    default:
                        messageLevel = ActionMessageLevel.Info;
                        break;
                }

                // By this point the message is already in the result's message lists but has not
                // gone through WriteMessage.
                if (!evaluateHandleExceptions && actionMessage.Category == "PrintAction")
                {
                    var messageText = Seagull.Integrations.Properties.Resources.Msg_PrintScheduler_CommunicationExceptionBase;
                    var logMessage = string.Format(messageText, actionMessage.Text);
                    // A null exceptionMessage becomes an empty array. With {"Job", "failed"} the
                    // text is "Job failed " followed by the formatted resource text.
                    var warning = string.Format("{0} {1}", string.Join(" ", exceptionMessage ?? new string[0]), logMessage);
                    throw new ActionException(warning);
                }

                WriteMessage(result, messageLevel, actionMessage.Text);
            }

            return printActionLogicErrorMessage;
        }

		#endregion
	}
}
