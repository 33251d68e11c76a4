/*
 * Loads the customers, connections and users from CydemexServer.config in the service's base
 * directory into one shared object, and writes that object back on request. The single
 * ConfigurationManager is created lazily under a lock. Its constructor builds the
 * CydemexServerConnectionCrudOperator before the first read. That operator reaches the settings
 * through this object on every call, so a later ReloadSettings swaps the data it works on and
 * drops any edits not yet saved.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Cydemex.TalroZa.Server.CommonClasses;

namespace Cydemex.TalroZa.Server.Configuration.CydemexServerSettings
{
    public interface IConfigurationManager
    {
        CydemexServerConnectionManager CydemexServerConnectionManager { get; }
        CydemexServerConnectionCrudOperator CydemexServerConnectionCrudOperator { get; }
        void ReloadSettings();
    }

    /// <summary>
    /// Holds the customers, connections and users read from CydemexServer.config beside the
    /// service; one per process.
    /// </summary>
    public class ConfigurationManager : ReleasableMarshalByRefObject, IConfigurationManager
    {
        /// <summary>
        /// Also serves as the lock object for the lazy creation in GetConfigurationManager.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(CydemexServerConnectionManager));
        private static readonly string settingsFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CydemexServer.config");
        private static ConfigurationManager configurationManager;

        private ConfigurationManager()
        {
            this.CydemexServerConnectionCrudOperator = new CydemexServerConnectionCrudOperator(this);
            this.ReloadSettings();
        }

        public static ConfigurationManager GetConfigurationManager()
        {
            lock (serializer)
            {
                if (configurationManager == null)
                {
                    configurationManager = new ConfigurationManager();
                }
                return configurationManager;
            }
        }

        public CydemexServerConnectionManager CydemexServerConnectionManager { get; private set; }

        public CydemexServerConnectionCrudOperator CydemexServerConnectionCrudOperator { get; private set; }

        public void ReloadSettings()
        {
            // File.OpenRead throws when the file is missing. The constructor then fails,
            // configurationManager stays null, and the next caller of GetConfigurationManager
            // tries again.
            using (FileStream stream = File.OpenRead(settingsFilename))
            {
                this.CydemexServerConnectionManager = (CydemexServerConnectionManager)serializer.Deserialize(stream);
            }
        }

        internal void SaveSettings()
        {
            // File.Create truncates the existing file, so the whole settings object is written
            // anew each time.
            using (FileStream stream = File.Create(settingsFilename))
            {
                serializer.Serialize(stream, this.CydemexServerConnectionManager);
            }
        }
    }

    [Serializable]
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }

        public ManagementException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed so the exception can be rebuilt after it is serialized across a remoting
        /// boundary.
        /// </summary>
        protected ManagementException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
