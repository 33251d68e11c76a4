/*
 * Serializable settings types that make up CydemexServer.config: customers hold connections, and
 * connections hold users and remoting details. ConnectionNameInfo carries only a connection's guid
 * and name.
 */
using System;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections
{
    [Serializable]
    public class CustomerSettings
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Initialized so that a customer read without a Connections element, or made in code, has
        /// an empty list rather than null.
        /// </summary>
        public List<ConnectionSettings> Connections { get; set; } = new List<ConnectionSettings>();
    }

    [Serializable]
    public class ConnectionSettings
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The name of the version (hosted instance) that serves this connection.
        /// </summary>
        public string CydemexServerVersionName { get; set; } = string.Empty;

        public RemotingSettings RemotingSettings { get; set; } = new RemotingSettings();

        public List<UserSettings> Users { get; set; } = new List<UserSettings>();
    }

    [Serializable]
    public class RemotingSettings
    {
        public string MachineName { get; set; } = string.Empty;
    }

    [Serializable]
    public class UserSettings
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class ManagementSettings
    {
    }

    /// <summary>
    /// Lighter than ConnectionSettings for listing connections, as it leaves out users and remoting
    /// details.
    /// </summary>
    [Serializable]
    public class ConnectionNameInfo
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }
    }
}
