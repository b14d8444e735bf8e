/*
 * Holds how a failed deployment save is retried: whether to retry at all, whether to retry when
 * the service starts, how many attempts to make and the wait between them, each stored as an XML
 * element.
 */
using System;
using System.Xml.Serialization;

namespace Seagull.Integrations
{
    [Serializable]
    [XmlRoot("DeploymentRetrySettings")]
    public class DeploymentRetrySettings
    {
        /// <summary>
        /// XmlSerializer also uses this constructor, so elements missing from a document keep these
        /// defaults: retries enabled, 3 attempts and an interval of 30.
        /// </summary>
        public DeploymentRetrySettings()
        {
            RetryDeployment = true;
            RetryWhenServiceStarts = true;
            DeploymentRetries = 3;
            TimeBetweenRetries = 30;
        }
        
        /// <summary>
        /// Values are stored exactly as given, with no range check.
        /// </summary>
        public DeploymentRetrySettings(bool retryDeployment, bool retryWhenServiceStarts, int deploymentRetries, int timeBetweenRetries)
        {
            RetryDeployment = retryDeployment;
            RetryWhenServiceStarts = retryWhenServiceStarts;

            DeploymentRetries = deploymentRetries;
            TimeBetweenRetries = timeBetweenRetries;
        }


        [XmlElement]
        public bool RetryDeployment { get; set; }

        [XmlElement]
        public bool RetryWhenServiceStarts { get; set; }
        
        [XmlElement]
        public int DeploymentRetries { get; set; }

        [XmlElement]
        public int TimeBetweenRetries { get; set; }

        /// <summary>
        /// Copies each member one by one; all four are value types, so the clone shares nothing
        /// with the original.
        /// </summary>
        public DeploymentRetrySettings Clone()
        {
            return new DeploymentRetrySettings() 
            { 
                RetryDeployment = RetryDeployment,
                RetryWhenServiceStarts = RetryWhenServiceStarts,
                DeploymentRetries = DeploymentRetries,
                TimeBetweenRetries = TimeBetweenRetries
            };
        }
    }
}
