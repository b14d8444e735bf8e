using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the point during execution of the database integration when the database will be updated 
    /// </summary>
    [Serializable]
    public enum DatabaseIntegrationUpdateWhen
    {
        /// <summary>
        /// the start of the database integration
        /// </summary>
        [XmlEnum]
        IntegrationStart,
        /// <summary>
        /// before the actions added to the database have been run
        /// </summary>
        [XmlEnum]
        BeforeRunActions,
        /// <summary>
        /// before every individual action added to the database is run
        /// </summary>
        [XmlEnum]
        BeforeRunEachAction,
        /// <summary>
        /// after ever individual action added to the database has been run
        /// </summary>
        [XmlEnum]
        AfterRunEachAction,
        /// <summary>
        /// after the actions added to the database have been run
        /// </summary>
        [XmlEnum]
        AfterRunActions,
        /// <summary>
        /// the end of the database integration
        /// </summary>
        [XmlEnum]
        IntegrationStop,
    }
}
