using System;
using System.Collections.Generic;
using System.Text;
using Seagull.Data.Core;
using Seagull.Framework.Serialization;
using System.Security.Cryptography;
using Seagull.Framework.Services;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations
{
    public class Deployment
    {
        /// <summary>
        /// Initializes a new instance of the Deployment class.
        /// </summary>
        public Deployment()
        {
            Port = AppConfigExtensions.Get<int>("ServiceSettings.DefaultPort", ServiceConstants.DefaultServicePort);
            ServiceInstanceName = AppConfigExtensions.Get<string>("ServiceSettings.DefaultInstanceName", "Service");
            IsTest = false;
            this.DeploymentSchedule = new DeploymentSchedule();
            Messages = new List<string>();
            this.DeploymentRetrySettings = new DeploymentRetrySettings();
            DeploymentPlanName = string.Empty;
            Overwrite = false;
        }

        /// <summary>
        /// Gets or sets the deployment's guid.
        /// </summary>
        public Guid GUID { get; set; }

        /// <summary>
        /// Gets or sets the deployment's friendly name (the deployment's file name).
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the deployment's description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Get or sets the port of the service instance that will receive this deployment.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the instance name of the service instance that will receive this deployment.
        /// This is used to Get distinct services with the same port but running in different environments
        /// </summary>
        public string ServiceInstanceName { get; set; }

        /// <summary>
        /// Gets or sets the deployment's status.
        /// </summary>
        public IntegrationDeploymentStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the path of the file containing the .integration xml that defines the scheduled integration.
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// Gets or sets the .integration xml that defines the scheduled integration.
        /// </summary>
        public string ContentXML { get; set; }

        /// <summary>
        /// Wheter it is going to delete its pair integration after run or no
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// Gets or sets the deployment's timestamp.
        /// </summary>
        public DateTime DeploymentTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the schedule that dictates when the scheduled integration will run. 
        /// The start and end datetimes are included in the run schedule.
        /// </summary>
        public DeploymentSchedule DeploymentSchedule { get; set; }

        /// <summary>
        /// Gets the deployment status messages.
        /// </summary>
        public List<string> Messages { get; set; }

        /// <summary>
        /// Gets or sets the service settings when the deployment save fails
        /// </summary> 
        public DeploymentRetrySettings DeploymentRetrySettings { get; set; }

        /// <summary>
        /// Gets or sets the name of the deployment plan that this deployment is associated with.
        /// </summary>
        public string DeploymentPlanName { get; set; }

        /// <summary>
        /// Gets the deployment integration checksum.
        /// </summary>
        public string Checksum
        {
            get { return GetChecksum(Serializer.ToString(this)); }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating wheter to overwrite a deployment with same id or fail.
        /// </summary>
        public bool Overwrite { get; set; }

        private string GetChecksum(string xml)
        {
            string result = string.Empty;
            using (MD5 md5 = MD5.Create())
            {
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(xml));
                result = BitConverter.ToString(data).Replace("-", string.Empty);
            }
            return result;
        }
    }
}
