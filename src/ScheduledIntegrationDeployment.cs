using System;
using System.Collections.Generic;
using Seagull.Data.Core;
using Seagull.Framework.Extensions;
using Seagull.Framework.Services;
using Seagull.Framework.Utility;
using Seagull.Framework.Serialization;

namespace Seagull.Integrations
{
    /// <summary>
    /// Represents an integration deployment.
    /// </summary>
    public class ScheduledIntegrationDeployment : Deployment
    {
        /// <summary>
        /// Initializes a new instance of the ScheduledIntegrationDeployment class.
        /// </summary>
        public ScheduledIntegrationDeployment() : base()
        {
            TargetServers = new List<string>();
        }

        /// <summary>
        /// Get the list of strings containing the id's of the service instances that will receive this deployment.
        /// </summary>
        public List<string> TargetServers { get; set; }

        public ScheduledIntegrationDeployment Clone()
        {
            return new ScheduledIntegrationDeployment()
            {
                GUID = Guid.NewGuid(),
                Name = Name,
                TargetServers = new List<string>(TargetServers),
                Port = Port,
                ServiceInstanceName = ServiceInstanceName,
                Status = Status,
                SourcePath = SourcePath,
                ContentXML = ContentXML,
                IsTest = IsTest,
                DeploymentTimestamp = DeploymentTimestamp,
                DeploymentSchedule = DeploymentSchedule.DeepClone<DeploymentSchedule>(),
                Messages = new List<string>(Messages),
                DeploymentRetrySettings = DeploymentRetrySettings.Clone(),
                Overwrite = Overwrite
            };
        }
    }
}
