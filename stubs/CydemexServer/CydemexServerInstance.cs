// Stand-in for the CydemexServer that the service hosts, which can't be had here: it opens the
// instance's TCP channel with one well-known object and runs no connection jobs.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Cydemex.TalroZa.HostingContract;

[assembly: InstanceActivation(typeof(Cydemex.TalroZa.Server.CydemexServer.CydemexServerInstance))]

namespace Cydemex.TalroZa.Server.CydemexServer
{
    /// <summary>
    /// The service makes a new object for every call, so the state lives in static fields of the
    /// instance's domain.
    /// </summary>
    public class CydemexServerInstance : MarshalByRefObject, IConfigureRemoting, ISupportsCydemexServerTracking
    {
        private static IChannel channel;
        private static ICydemexServerTrackingHandler trackingHandler;

        public void StartRemoting(Guid guid, string name, int port, string bindToIP)
        {
            channel = RemotingChannelFactory.Server.CreateTcpChannelRemotingSettings(port, bindToIP);
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(CydemexServerInstance), name, WellKnownObjectMode.SingleCall);
        }

        public void Stop()
        {
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
        }

        public InstanceRemotingConfigurationInfo GetInstanceRemotingConfigurationInfo()
        {
            return channel == null ? null : new InstanceRemotingConfigurationInfo();
        }

        public bool SupportsScheduling
        {
            get { return true; }
        }

        public SchedulerInfo StartSchedulers(Guid[] alreadyScheduledConnectionGuids)
        {
            return new SchedulerInfo();
        }

        public void StartTracking(ICydemexServerTrackingHandler handler)
        {
            trackingHandler = handler;
            trackingHandler.Report("CydemexServer: spårning startad i " + AppDomain.CurrentDomain.FriendlyName);
        }

        public void StopTracking()
        {
            trackingHandler.Report("CydemexServer: spårning stoppad i " + AppDomain.CurrentDomain.FriendlyName);
            trackingHandler = null;
        }
    }
}
