using System;
using System.IO;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Net;


using Seagull.Framework.Extensions;
using Seagull.Framework;
using Seagull.Services.Integration.Management;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// This action fetches the given document and publishes it to the destination.
    /// </summary>
    [Serializable()]
    [XmlRoot("DeploymentAction")]
    public class DeploymentAction : IntegrationAction
    {
        #region Events

        /// <summary>
        /// This will be invoked if SDK failed to deployment the file.
        /// </summary>
        public event Action<IntegrationAction, Exception, int> OnDeploymentFailedEvent = delegate { };

        /// <summary>
        /// This will be invoked on deployment action progress status change
        /// </summary>
        public event Action<IntegrationAction, string> OnDeploymentStatusChangedEvent = delegate { };

        #endregion Events

        #region Properties

        /// <summary>
        /// Gets or sets the destination server name.
        /// </summary>
        [XmlElement()]
        [DefaultValue("")]
        public string Server
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        [XmlElement()]
        [DefaultValue(5150)]
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the integration service instance name on the target machine.
        /// </summary>
        [XmlElement()]
        [DefaultValue("")]
        public string ServiceInstanceName
        {
            get;
            set;
        }
        
        /// <summary>
        /// Source path of the file to be deployed.
        /// </summary>
        [DefaultValue("")]
        [XmlElement()]
        public string SourcePath
        {
            get;
            set;
        }

        /// <summary>
        /// File that will be used for deployment.
        /// </summary>
        [XmlElement()]
        public IntegrationFile IntegrationFile
        {
            get;
            set;
        }
        /// <summary>
        /// Whether this is a test deployment being done from an IDE or not.
        /// The test deployed files would be hot-deployed into the given Service and Scheduler instance 
        /// </summary>
        [XmlElement()]
        [DefaultValue(false)]
        public bool IsTest
        { get; set; }

        /// <summary>
        /// Whether the deployment has to be retried in case of failure to deploy.
        /// </summary>
        [XmlElement()]
        [DefaultValue(true)]
        public bool RetryDeployment
        {
            get;
            set;
        }
        /// <summary>
        /// Whether the deployment has to be retried in case if the service is not running on the bus.
        /// </summary>
        [XmlElement()]
        [DefaultValue(true)]
        public bool RetryWhenServiceStarts
        {
            get;
            set;
        }

        [XmlElement()]
        [DefaultValue(3)]
        /// <summary>
        /// The number of time deployment has to be re-attempted.
        /// </summary>
        public int DeploymentRetries
        {
            get;
            set;
        }

        /// <summary>
        /// Time taken between each attempts.
        /// </summary>
        [XmlElement()]
        [DefaultValue(30)]
        public int TimeBetweenRetries
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the deployment plan.
        /// </summary>
        [XmlElement]
        public string DeploymentPlanName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the scheduled deployment GUID.
        /// </summary>
        /// <value>The scheduled deployment GUID.</value>
        [XmlElement]
        public Guid ScheduledDeploymentGUID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the deployment overwrites.
        /// </summary>
        /// <value><c>true</c> to overwrite; otherwise, <c>false</c>.</value>
        [XmlElement()]
        public bool Overwrite
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentAction"/> class.
        /// </summary>
        public DeploymentAction() 
        {
            this.InitializeProperties_DeploymentAction();
        }

        /// <summary>
        /// Initializes the properties to their default values.
        /// </summary>
        public void InitializeProperties_DeploymentAction()
        {
            // XmlSerializer omits a property whose value equals its DefaultValue. On load, such a
            // property keeps whatever this method set. For example, a saved Port of 5150 is not
            // written, so a reloaded action gets the configured default port.
            this.Name = Properties.Resources.DefaultValue_DeploymentAction_Name;
            this.Server = System.Environment.MachineName;
            // The port comes from the app config key, falling back to the service constant when
            // the key is absent.
            this.Port = Framework.Extensions.AppConfigExtensions.Get<int>("ServiceSettings.DefaultPort",Framework.Services.ServiceConstants.DefaultServicePort);
            this.ServiceInstanceName = Framework.Extensions.AppConfigExtensions.Get<string>("ServiceSettings.DefaultInstanceName", "Service");
            SourcePath = string.Empty;
            IsTest = false;
            RetryDeployment = true;
            RetryWhenServiceStarts = true;
            DeploymentRetries = 3;
            TimeBetweenRetries = 30;
            DeploymentPlanName = string.Empty;
            Overwrite = false;
        }

        /// <summary>
        /// This is to handle IPV6 address
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        private string AddBracketsForIPV6Address(string hostName)
        {
            // An IPv6 literal is wrapped in brackets so it can be joined with a port, for example
            // "::1" becomes "[::1]". Host names and IPv4 addresses come back unchanged. Only
            // FormatException is caught, so a null name throws.
            try
            {
                System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(hostName);
                if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return "[" + hostName + "]";
                }
            }
            catch (FormatException)
            {
                //It will come here if the server name is not IP address
                //Ignoring the exception and continue the execution
                //Intentionally left blank
            }
            return hostName;
        }

        /// <summary>
        /// Invoked when action runs.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            Seagull.Services.Integration.Management.IntegrationFile deployedIntegrationFile = null;
            DeployMethod dm = DeployMethod.DeployOnDemand;

            try
            {
                string deploymentstatus = string.Format(Properties.Resources.DeploymentAction_AttemptingToDeploy, Path.GetFileName(SourcePath), Server);
                OnDeploymentStatusChangedEvent(this, deploymentstatus);

                // IntegrationFile must be set. Its Name is replaced with the action's Name before
                // serialization, so the deployed content carries that name.
                IntegrationFile.Name = this.Name;
                DeploySettings deploySettings = new DeploySettings();

                deploySettings.IsTest = IsTest;
                deploySettings.XMLContent = IntegrationFile.ToXML();
                deploySettings.SourcePath = this.SourcePath;
                deploySettings.Overwrite = Overwrite;

                string serverName = AddBracketsForIPV6Address(Server);

                var integrationService = new Seagull.Services.Integration.Management.IntegrationService(serverName, Port, ServiceInstanceName);

                // The timestamp is taken just before the call, so it marks the start of the
                // attempt.
                actionContext.Variables.DeploymentTimeStamp = DateTime.Now;

                deployedIntegrationFile = integrationService.DeployIntegrationFileFromContent(deploySettings, out dm);

                actionContext.Variables.DeployedIntegrationFile = deployedIntegrationFile;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // A fault means the service answered and rejected the file. The action returns at
                // once and no retry is made.
                this.OnDeploymentFailedEvent(this, ex, 0);
                return base.OnRun(actionContext, actionProperties);
            }
            catch (Exception ex)
            {
                // Any other failure falls through to the retry check with nothing deployed.
                this.OnDeploymentFailedEvent(this, ex, 0);
            }
            // Retries run whenever nothing was deployed, including when the call returned null
            // without throwing.
            if ((deployedIntegrationFile == null) && (RetryDeployment == true))
            {
                RetryDeploymentInCaseOfFailure(actionContext);
            }

            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// This blocks the calling thread. With the defaults of 3 retries and 30 seconds, it waits
        /// at least 90 seconds in total, plus any time spent waiting for the service to start.
        /// </summary>
        private void RetryDeploymentInCaseOfFailure(ActionContext actionContext)
        {
            // Cancelling the action signals the handle, which ends the waits below.
            CancellationToken ct = CancelToken;
            // Seconds are converted to milliseconds: 30 becomes 30000.
            int timeBetweenRetries = TimeBetweenRetries * 1000;
            Seagull.Services.Integration.Management.IntegrationFile result = null;
            try
            {
                WaitHandle[] waits = new WaitHandle[] { ct.WaitHandle };
                string serverName = AddBracketsForIPV6Address(Server);
                var integrationService = new Seagull.Services.Integration.Management.IntegrationService(serverName, Port, ServiceInstanceName);
                bool isAlive;
                if (RetryWhenServiceStarts)
                {
                    // When the service is not alive, IsAlive is polled once a second with no upper
                    // limit. The loop ends only when the service answers or the action is cancelled.
                    isAlive = integrationService.IsAlive();
                    if (!isAlive)
                    {
                        string deploymentstatus = string.Format(Properties.Resources.DeploymentAction_WaitingForServiceToStart, Server);
                        OnDeploymentStatusChangedEvent(this, deploymentstatus);

                        while (WaitHandle.WaitAny(waits, 1000) == WaitHandle.WaitTimeout)
                        {
                            isAlive = integrationService.IsAlive();
                            if (isAlive)
                            {
                                break;
                            }
                        }
                    }
                }

                DeployMethod dm = DeployMethod.DeployOnDemand;
                DeploySettings deploySettings = new DeploySettings();
                deploySettings.IsTest = IsTest;
                deploySettings.XMLContent = IntegrationFile.ToXML();
                deploySettings.SourcePath = this.SourcePath;
                deploySettings.Overwrite = this.Overwrite;

                // A DeploymentRetries value of 0 or less makes no attempts. Each attempt,
                // including the first, is preceded by the full wait.
                for (int retryCount = 1; retryCount <= DeploymentRetries; retryCount++)
                {
                    if (WaitHandle.WaitAny(waits, timeBetweenRetries) == WaitHandle.WaitTimeout)
                    {                        
                        try
                        {
                            string retryStatus = string.Format(Properties.Resources.DeploymentAction_RetryingToDeploy,
                                                                Path.GetFileName(SourcePath), Server, retryCount);
                            OnDeploymentStatusChangedEvent(this, retryStatus);

                            actionContext.Variables.DeploymentTimeStamp = DateTime.Now;
                            result = integrationService.DeployIntegrationFileFromContent(deploySettings, out dm);

                            // The variable is overwritten by every attempt, including with null.
                            actionContext.Variables.DeployedIntegrationFile = result;
                            if (result != null)
                            {
                                break;
                            }
                        }
                        catch (System.ServiceModel.FaultException ex)
                        {
                            // A fault stops all further retries.
                            this.OnDeploymentFailedEvent(this, ex, 0);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Other failures report their attempt number and go on to the next
                            // attempt.
                            this.OnDeploymentFailedEvent(this, ex, retryCount);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-attempt handler, such as IsAlive or ToXML
                // throwing. It reports them only when nothing was deployed and a subscriber
                // exists.
                if ((result == null) && (OnDeploymentFailedEvent != null))
                {
                    this.OnDeploymentFailedEvent(this, ex, 0);
                }
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
        }
    }
}
