/*
 * Holds the identity, version settings, machine name, port, remoting configuration and running
 * flag of one server instance, as a serializable object with plain read-write properties.
 * ServerInstanceHost.GetConnectionInfo fills one in and sets it to running once a hosted object
 * returns remoting configuration. CompareInstance orders such objects by port.
 */
using System;
using Cydemex.TalroZa.HostingContract;
using Cydemex.TalroZa.Server.Configuration;
using TalroZaServicesSettings = Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings;

namespace Cydemex.TalroZa.Server.GallaLin
{
    /// <summary>
    /// The attribute lets the runtime serialize the object, so it can be passed by value across
    /// application-domain or remoting boundaries.
    /// </summary>
    [Serializable]
    public class InstanceConnectionInfo
    {
        private Guid guid;

        private string name;

        private TalroZaServicesSettings.VersionSettings version;

        private string machineName;

        private int dedicatedServerPort;

        private InstanceRemotingConfigurationInfo remotingConfigurationInfo;

        private bool isRunning = false;

        /// <summary>
        /// Every instance starts as not running, whatever the arguments. Only a caller setting
        /// IsRunning changes that.
        /// </summary>
        public InstanceConnectionInfo(Guid guid, string name, TalroZaServicesSettings.VersionSettings version, string machineName,
            int port, InstanceRemotingConfigurationInfo remotingConfigurationInfo)
        {
            this.guid = guid;
            this.name = name;
            this.version = version;
            this.machineName = machineName;
            this.dedicatedServerPort = port;
            this.remotingConfigurationInfo = remotingConfigurationInfo;
            this.isRunning = false;
        }

        /// <summary>
        /// The argument order differs from the main constructor: port comes before machineName.
        /// This overload supplies a new default InstanceRemotingConfigurationInfo, so
        /// RemotingConfigurationInfo is never null after it.
        /// </summary>
        public InstanceConnectionInfo(Guid guid, string name, TalroZaServicesSettings.VersionSettings version, int port, string machineName)
            : this(guid, name, version, machineName, port, new InstanceRemotingConfigurationInfo())
        {
            this.isRunning = false;
        }

        public Guid Guid
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public TalroZaServicesSettings.VersionSettings Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public int Port
        {
            get { return this.dedicatedServerPort; }
            set { this.dedicatedServerPort = value; }
        }

        public string MachineName
        {
            get { return this.machineName; }
            set { this.machineName = value; }
        }

        public InstanceRemotingConfigurationInfo RemotingConfigurationInfo
        {
            get { return this.remotingConfigurationInfo; }
            set { this.remotingConfigurationInfo = value; }
        }

        public bool IsRunning
        {
            get { return this.isRunning; }
            set { this.isRunning = value; }
        }

        /// <summary>
        /// Compares port numbers; usable as a Comparison delegate for sorting lists.
        /// </summary>
        public static int CompareInstance(InstanceConnectionInfo x, InstanceConnectionInfo y)
        {

            // Ports 8080 and 9000 give a negative result, so 8080 sorts first. Equal ports give 0,
            // and a null argument throws when Port is read.
            return x.Port.CompareTo(y.Port);
        }
    }
}
