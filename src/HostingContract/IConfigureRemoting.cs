using System;

namespace Cydemex.TalroZa.HostingContract
{
    /// <summary>
    /// Implemented by the types that an instance assembly names in InstanceActivationAttribute;
    /// the service creates a new object for every call, so state must live in the instance domain.
    /// </summary>
    public interface IConfigureRemoting
    {
        void StartRemoting(Guid guid, string name, int port, string bindToIP);
        void Stop();

        /// <summary>
        /// Null while the instance runs no remoting.
        /// </summary>
        InstanceRemotingConfigurationInfo GetInstanceRemotingConfigurationInfo();

        bool SupportsScheduling { get; }
        SchedulerInfo StartSchedulers(Guid[] alreadyScheduledConnectionGuids);
    }
}
