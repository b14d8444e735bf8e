// Stand-in for the integration service client Seagull.Services.Integration.Management (the WCF client of
// the service that runs integrations on other machines). It is no server: each instance is a folder on
// this machine, <store>/<instance name>, where <store> is the app.config appSettings key
// "IntegrationService.StoreFolder" (default: the folder "Seagull.IntegrationService" under the temp path).
// An instance is running while its folder exists; a deployed file's XML is saved there as <Name>.integration.
// Server and Port only name the instance; they are not connected to.
using System;
using System.IO;
using System.ServiceModel;
using System.Xml;
using Seagull.Framework.Extensions;

namespace Seagull.Services.Integration.Management
{
    /// <summary>
    /// How a file was deployed.
    /// </summary>
    public enum DeployMethod
    {
        DeployOnDemand
    }

    /// <summary>
    /// What to deploy.
    /// </summary>
    [Serializable]
    public class DeploySettings
    {
        public bool IsTest { get; set; }
        public string XMLContent { get; set; }
        public string SourcePath { get; set; }
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// The service's record of a deployed integration file.
    /// </summary>
    [Serializable]
    public class IntegrationFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Client of one service instance.
    /// </summary>
    public class IntegrationService
    {
        private readonly string _server;
        private readonly int _port;
        private readonly string _instanceName;

        public IntegrationService(string server, int port, string instanceName)
        {
            _server = server;
            _port = port;
            _instanceName = instanceName;
        }

        /// <summary>
        /// The folder that holds every instance's deployed files.
        /// </summary>
        public static string StoreFolder
        {
            get { return AppConfigExtensions.Get<string>("IntegrationService.StoreFolder", Path.Combine(Path.GetTempPath(), "Seagull.IntegrationService")); }
        }

        private string InstanceFolder
        {
            get { return Path.Combine(StoreFolder, _instanceName ?? string.Empty); }
        }

        public bool IsAlive()
        {
            return !string.IsNullOrEmpty(_instanceName) && Directory.Exists(InstanceFolder);
        }

        /// <summary>
        /// Saves the file's XML in the instance's folder under the name the XML carries, and returns the record.
        /// Throws EndpointNotFoundException when the instance is not running, FaultException when it refuses the file.
        /// </summary>
        public IntegrationFile DeployIntegrationFileFromContent(DeploySettings settings, out DeployMethod deployMethod)
        {
            deployMethod = DeployMethod.DeployOnDemand;
            if (!IsAlive())
                throw new EndpointNotFoundException(string.Format("No integration service instance '{0}' on {1}:{2}.", _instanceName, _server, _port));

            var document = new XmlDocument();
            try
            {
                document.LoadXml(settings.XMLContent ?? string.Empty);
            }
            catch (XmlException ex)
            {
                throw new FaultException("The integration file is not valid XML: " + ex.Message);
            }

            var root = document.DocumentElement;
            var nameNode = root.Attributes["Name"] ?? (XmlNode)root["Name"];
            var name = nameNode == null ? null : nameNode.InnerText;
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new FaultException(string.Format("The integration file name '{0}' is not valid.", name));

            var path = Path.Combine(InstanceFolder, name + ".integration");
            if (File.Exists(path) && !settings.Overwrite)
                throw new FaultException(string.Format("The integration file '{0}' is already deployed.", name));

            File.WriteAllText(path, settings.XMLContent);
            return new IntegrationFile { Name = name, Path = path };
        }
    }
}
