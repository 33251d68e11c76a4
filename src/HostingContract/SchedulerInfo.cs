/*
 * Serializable results passed back from an instance. The arrays start empty, so callers can
 * enumerate them without a null check.
 */
using System;

namespace Cydemex.TalroZa.HostingContract
{
    [Serializable]
    public class SchedulerInfo
    {
        public Guid[] StartedSchedulerConnections = new Guid[0];
        public Guid[] NotScheduled = new Guid[0];
    }

    [Serializable]
    public class InstanceRemotingConfigurationInfo
    {
    }
}
