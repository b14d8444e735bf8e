using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;

using Seagull.Framework.Serialization;
using Seagull.Framework.Extensions;
using System.Security.Cryptography;

namespace Seagull.Integrations
{
    /// <summary>
    /// Stores a deployment plan to deploy an integration and it's values. 
    /// </summary>
    [Serializable]
    [XmlRoot("DeploymentPlan")]
    public class DeploymentPlan : IComparable<DeploymentPlan>
    {
        /// <summary>
        /// Initializes the properties to their default values.
        /// </summary>
        public void InitializeProperties_DeploymentPlan()
        {
            this.Name = string.Empty;
            this.DeploymentName = string.Empty;
            this.Deployments = new List<IntegrationDeploymentSettings>();
        }
        #region Properties


        /// <summary>
        /// Name specified for identifying the file  inside Pipeline.
        /// </summary>
        [XmlElement()]
        [DefaultValue("")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Name of the deployment for the plan, in case of diff deploy, multiple deployment plan files gets created(Plan1#IS1 , Plan1#IS2) as.  Displayname of Deployment plan would be Name.
        /// </summary>
        [DefaultValue("")]
        [XmlElement()]
        public string DeploymentName
        {
            get;
            set;
        }
        /// <summary>
        /// Uniquely identifies the deployment configuration
        /// </summary>
        public Guid GUID {
            get; 
            set; 
        }
        /// <summary>
        /// Gets or sets the deployement plan of the following deploy files.
        /// </summary>
        [XmlArray("Deployments")]
        public List<IntegrationDeploymentSettings> Deployments
        {
            get;
            set;
        }
        /// <summary>
        /// Indicates the position of the current deployment plan in the pipeline grid.
        /// </summary>
        [XmlElement()]
        public int PositionID
        {
            get;
            set;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentPlan"/> class.
        /// </summary>
        public DeploymentPlan()
        {
            this.InitializeProperties_DeploymentPlan();
            // Every constructed instance gets its own GUID, and it is assigned after the defaults
            // are set.
            this.GUID = Guid.NewGuid();
        }
        #endregion

        #region Misc Functions

        /// <summary>
        /// MD5 of the UTF-8 bytes of this plan's serialized text, as 32 uppercase hex characters
        /// with the dashes removed. It is recomputed on every read, and any serialized property
        /// feeds into it, including GUID and PositionID.
        /// </summary>
        public string Checksum
        {
            get
            {
                string deploymentPlanChecksum = string.Empty;
                // The MD5 instance is disposed after each computation, so nothing is shared
                // between reads.
                using (MD5 md5 = MD5.Create())//System.Security.Cryptography.MD5
                {

                    deploymentPlanChecksum =
                        BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Serializer.ToString(this)))).Replace("-", String.Empty);
                }
                return deploymentPlanChecksum;
            }
        }
        /// <summary>
        /// Loads a document that is stored as an xml string
        /// </summary>
        /// <param name="filename">The file that is to be loaded.</param>
        /// <returns></returns>
        public static DeploymentPlan LoadDocument(string filename)
        {
            // A null or empty name is rejected before the file system is touched.
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("The argument filename must not be null or empty.");
            }

            // This check runs outside the try below, so a missing file surfaces as
            // FileNotFoundException rather than IntegrationFileException.
            if (!File.Exists(filename))
            {
                string msg = string.Format(Properties.Resources.Msg_Configuration_FileDoesNotExist, filename);
                throw new FileNotFoundException(msg);
            }
            string fileText;
            DeploymentPlan deploymentFile;
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    fileText = reader.ReadToEnd();                    
                    deploymentFile  = Serializer.FromString<DeploymentPlan>(fileText);                   
                    return deploymentFile;
                }
            }
            catch (Exception ex)
            {
                // Any read or deserialization failure is reported as IntegrationFileException. It
                // carries the file name and the original message text.
                string msg = string.Format(Properties.Resources.Msg_DeploymentFile_UnableToLoadFile, filename,ex.Message);
                throw new IntegrationFileException(msg);
            }
        }
      
    

        #endregion
        /// <summary>
        /// The logger.
        /// </summary>
        private static Framework.Logging.Log _log = new Framework.Logging.Log();

        /// <summary>
        /// Compares the deployment plans based on the positionID
        /// </summary>
        /// <param name="plan">Deployment plan object to be comapred</param>
        /// <returns></returns>
        public int CompareTo(DeploymentPlan plan)
        {
            // Plans sort by PositionID in ascending order, and equal positions compare as 0. The
            // argument is dereferenced, so it must not be null.
            return this.PositionID.CompareTo(plan.PositionID);
        }
    }
}
