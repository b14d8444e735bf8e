using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using Seagull.Integrations.Properties;
using Seagull.Framework;
using Seagull.BarTender.PrintServer.Repository;
using Seagull.BarTender.Print;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Action used to run a shell command.
    /// </summary>
    [Serializable]
    [XmlRoot("ShellCommandAction")]
    public class ShellCommandAction : IntegrationAction
    {
        #region Public Methods

        /// <summary>
        /// Initializes the property storage for the class.
        /// </summary>
        public void InitializeProperties_ShellCommandAction()
        {
            // Create new instances of property-backing classes 
            // so that an event handler can be attached before 
            // any default property values are actually assigned.

            this.Command = new DataTarget();

            // Assign default property values.

            this.Asynchronous = false;
            this.IgnoreCommandFailure = false;
            this.LogCommandOutput = true;
            // 300000 ms is five minutes. Each default here must match the property's DefaultValue
            // attribute, or values will not round-trip through XML.
            this.ExecuteTimeout = 300000;

            this.Name = Resources.DefaultValue_ShellCommandAction_Name;
            // Depends on Name, so it must follow the Name assignment.
            this.TypeName = this.MakeActionTypeName(this.Name);

            this.CommandOutputVariable = "ShellCommandOutput";
            this.CommandErrorVariable = "ShellCommandErrors";
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the command that is run.
        /// </summary>
        [XmlElement]
        public DataTarget Command { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the command
        /// is run asynchronously.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Asynchronous { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether command execution
        /// failures will be ignored.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute]
        public bool IgnoreCommandFailure { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to log the command
        /// output in the event log.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool LogCommandOutput { get; set; }

        /// <summary>
        /// Gets or sets the amount of time in milliseconds to wait
        /// for a command to exit before it is considered hung. A value
        /// of zero means the command will never time out.
        /// </summary>
        [DefaultValue(300000)]
        [XmlAttribute]
        public int ExecuteTimeout { get; set; }

        /// <summary>
        /// Gets or sets the name of the variable into which
        /// standard output messages are written. This
        /// variable will contain a concatenation of all
        /// standard output messages, if more than one output
        /// message is written. If the Asynchronous 
        /// property is true, an error message will be
        /// returned if this variable is specified.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("ShellCommandOutput")]
        public string CommandOutputVariable { get; set; }

        /// <summary>
        /// Gets or sets the name of the variable into which
        /// standard error messages are written. This
        /// variable will contain a concatenation of all
        /// standard error messages, if more than one ouput
        /// message is written. If the Asynchronous
        /// property is true, an error message will be
        /// returned if this variable is specified.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("ShellCommandErrors")]
        public string CommandErrorVariable { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ShellCommandAction()
        {
            // Calls the initializer so a fresh or deserialized instance starts with these
            // defaults. XmlSerializer omits values equal to their DefaultValue and never assigns
            // them on read.
            this.InitializeProperties_ShellCommandAction();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs additional custom validation.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Validate the command value.

            try
            {
                DataTarget.Validate(this.Command);
            }
            catch (ArgumentNullException)
            {
				// ArgumentNullException from Validate means no command was given. It must be
				// caught before the general Exception handler below.
				throw new InvalidIntegrationActionException(Resources.Msg_ShellCommandAction_CommandIsEmpty, this.DisplayName);
            }
            catch (Exception argException)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_ShellCommandAction_CommandIsInvalid, this.DisplayName, argException.Message);
            }
        }

        /// <summary>
        /// Executes the action's logic.
        /// </summary>
        /// <param name="actionContext">An ActionContext</param>
        /// <param name="actionProperties">Action properties</param>
        /// <returns>An ActionContext</returns>
		protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
		{
            var actionProps = actionProperties as ShellCommandAction;

			// Get the shell command. 

			string cmdString = actionProps.Command.ToStringValue(actionContext.Variables, this.CancelToken) ?? string.Empty;

			// Blank variable names fall back to the defaults, so results are still stored.
			// GetOutputVariableInfoList does not list blank names.
			string cmdErrorKey = string.IsNullOrWhiteSpace(actionProps.CommandErrorVariable) == true ? "ShellCommandErrors" : actionProps.CommandErrorVariable;
			string cmdOutputKey = string.IsNullOrWhiteSpace(actionProps.CommandOutputVariable) == true ? "ShellCommandOutput" : actionProps.CommandOutputVariable;

			// Initialize the error and output variables.

			actionContext.Variables[cmdErrorKey] = string.Empty;
			// Clearing first makes the += appends below hold only this run's output, concatenated
			// across every command line.
			actionContext.Response.Result.Properties[cmdErrorKey] = string.Empty;

			actionContext.Variables[cmdOutputKey] = string.Empty;
			actionContext.Response.Result.Properties[cmdOutputKey] = string.Empty;
			
			// Get any credentials required for launching another process.

			ActionCredentials credentials =
				this.GetActionCredentials();

			// Launch the shell command.
			
			if (credentials != null)
				this.DetachCredentials(true);

			// Credentials detached above are reattached in the finally block, even when a command
			// fails or is canceled.
			try
			{
				// Each line is a separate command. For example, "a\r\nb" yields "a" and "b", with
				// no empty entry between CR and LF.
				foreach (string cmdPath in cmdString.Split(new [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					// Cancellation is checked before each command, not only while one is waiting.
					this.ThrowIfCanceled();

					// Ignore empty strings.

					if (string.IsNullOrWhiteSpace(cmdPath) == true)
						continue;

					Action<ActionMessageLevel, string> logMessage = null;

					// Output is logged only for synchronous runs with LogCommandOutput set.
					// Otherwise the process gets a null logger.
					if (actionProps.LogCommandOutput == true && actionProps.Asynchronous == false)
						logMessage = (level, msg) => this.WriteMessage(actionContext, level, msg);
						
					CommandLineProcess process = new CommandLineProcess(cmdPath, logMessage);

					// A launch failure is raised outside the inner try, so IgnoreCommandFailure
					// does not suppress it.
					if (process.Launch(actionProps.Asynchronous, credentials, false) == false)
						throw new Exception(string.Format(Resources.Msg_ShellCommandAction_CommandFailed, cmdPath));

					try
					{
						// Wait until the command has finished running or until we time out.

						process.WaitProcess(actionProps.Asynchronous, actionProps.ExecuteTimeout, this.CancelToken);

						// Reached only when the wait returns without throwing.
						this.WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_ShellCommandAction_ExecutedSucceeded, cmdPath);
					}
					catch (Exception ex)
					{
						// Cancellation always propagates. Other failures are logged when
						// IgnoreCommandFailure is set, and the loop continues with the next line.
						if (ex is OperationCanceledException || actionProps.IgnoreCommandFailure == false)
							throw;

						this.WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_ShellCommandAction_CommandFailedDetails, cmdPath, ex.Message);
					}
					finally
					{
						// Get the output from the command.

						{
							// Runs in finally, so partial output is kept even after a timeout or
							// failure.
							string errString = process.StdErrString;

							if (string.IsNullOrEmpty(errString) == false)
							{
								actionContext.Response.Result.Properties[cmdErrorKey] += errString;
								actionContext.Variables[cmdErrorKey] += errString;
							}

							string outString = process.StdOutString;

							if (string.IsNullOrEmpty(outString) == false)
							{
								actionContext.Variables[cmdOutputKey] += outString;
								actionContext.Response.Result.Properties[cmdOutputKey] += outString;
							}
						}
					}
				}
			}
			finally
			{
				if (credentials != null)
					this.AttachCredentials(true);
			}

			return base.OnRun(actionContext, actionProperties);
        }
        
		/// <summary>
		/// Returns a collection of variables the icon can populate
		/// before it actually runs. This method is implemented by
		/// descendants. The names of the variables returned by this
		/// method can be derived from values of any properties 
		/// marked with VariableTargetAttribute.
		/// </summary>
		public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
			List<VariableInfo> varList = base.GetOutputVariableInfoList(false);

			// Asynchronous actions advertise no output variables unless the caller asks
			// unconditionally.
			if (this.Asynchronous == false || unconditional == true)
			{
				// Create new output variables.

				if (string.IsNullOrWhiteSpace(this.CommandOutputVariable) == false)
					varList.Add(new VariableInfo(this.CommandOutputVariable, typeof(string), null));

				if (string.IsNullOrWhiteSpace(this.CommandErrorVariable) == false)
					varList.Add(new VariableInfo(this.CommandErrorVariable, typeof(string), null));
			}

			return varList;
        }

		#endregion
	}
}
