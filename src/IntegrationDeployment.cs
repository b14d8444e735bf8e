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
    public class IntegrationDeployment : Deployment
    {
        /// <summary>
        /// Initializes a new instance of the IntegrationDeployment class.
        /// </summary>
        public IntegrationDeployment()
            : base()
        {
        }

        /// <summary>
        /// Get the id of the service instance that will receive this deployment.
        /// </summary>
        public string TargetServer { get; set; }

        public IntegrationDeployment Clone()
        {
            return new IntegrationDeployment()
            {
                GUID = Guid.NewGuid(),
                Name = Name,
                TargetServer = TargetServer,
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
