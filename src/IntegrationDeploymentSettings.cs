using System;
using System.Xml.Serialization;
using Seagull.Framework;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations
{
    /// <summary>
    /// It defines the settings for deploying a Integration Definition.
    /// In advanced cases, we need to deploy several integration definitions at the same time.
    /// You can define several IntegrationDeploymentSettings to achieve this goal.
    /// </summary>
    [Serializable]
    [XmlRoot("IntegrationDeploymentSettings")]
    public class IntegrationDeploymentSettings
    {
        public IntegrationDeploymentSettings()
        {
            // XmlSerializer runs this constructor, so ServicePort always comes from the
            // ServiceSettings.DefaultPort app setting, or the framework default, unless a caller
            // sets it afterwards.
            ServicePort = AppConfigExtensions.Get<int>("ServiceSettings.DefaultPort", Seagull.Framework.Services.ServiceConstants.DefaultServicePort);
            IsTest = false;
            DeploymentSchedule = new DeploymentSchedule();
            DeploymentRetrySettings = new DeploymentRetrySettings();
            // Collections, nested settings and strings start empty rather than null, so code
            // reading a new or partly filled instance needs no null checks for them.
            TargetServers = new System.Collections.Generic.List<string>();
            DeploymentPlanName = string.Empty;
            Name = string.Empty;
            SourcePath = string.Empty;
            Description = string.Empty;
            // A new instance is neither a test definition nor set to overwrite unless a caller or
            // the XML says otherwise.
            Overwrite = false;
        }

        /// <summary>
        /// Optional. Name of the deployment item
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlElement]
        public string Name { get; set; }

        /// <summary>
        /// Optional. Reserved.
        /// </summary>
        [XmlArray("TargetServers")]
        public System.Collections.Generic.List<string> TargetServers { get; set; }

        /// <summary>
        /// Kept out of the XML, so a saved plan never fixes the port. It is taken from
        /// configuration again on load.
        /// </summary>
        [XmlIgnore]
        public int ServicePort { get; set; }

        /// <summary>
        /// Optional. Reserved.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlElement]
        public string Description { get; set; }

        /// <summary>
        /// Required. Deployment schedule of Integration Definition.
        /// </summary>
        [XmlElement]
        public DeploymentSchedule DeploymentSchedule { get; set; }

        /// <summary>
        /// Required if ContentBytes and ContentXML is empty. 
        /// The file path of Integration Definition prepared to deployed.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlElement]
        public string SourcePath { get; set; }

        /// <summary>
        /// Required if SourcePath and ContentXML is empty. 
        /// Preload the binary bytes array of Integration Definition prepared to deployed.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlElement]
        public byte[] ContentBytes { get; set; }

        /// <summary>
        /// Required if ContentBytes and SourcePath is empty. 
        /// Preload the content of Integration Definition prepared to deployed.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [XmlElement]
        public string ContentXML { get; set; }

        /// <summary>
        /// Optional. Whether this definition is a test definition. 
        /// Test definition do not allow to enable its default schedule.
        /// </summary>
        [XmlElement]
        public bool IsTest { get; set; }

        /// <summary>
        /// Optional. When we save the deployment plan, this property will be checked, 
        /// if it is empty, it will be assigned as the current time,
        /// otherwise, it will not be changed.
        /// </summary>
        [XmlElement]
        public DateTime DeploymentTimestamp { get; set; }

        [XmlElement]
        public DeploymentRetrySettings DeploymentRetrySettings { get; set; }

        [XmlElement]
        public string DeploymentPlanName { get; set; }

        [XmlElement]
        public bool Overwrite { get; set; }
    }
}
