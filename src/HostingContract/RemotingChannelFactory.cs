/*
 * Builds .NET Remoting server channels, IPC by port name or TCP by port and optional address, each
 * with a binary formatter.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace Cydemex.TalroZa.HostingContract
{
    public static class RemotingChannelFactory
    {
        /// <summary>
        /// Server channels deserialize at TypeFilterLevel.Full, since clients pass objects back.
        /// </summary>
        public static class Server
        {
            public static IChannel CreateIpcChannelRemotingSettings(string portName)
            {
                Hashtable properties = new Hashtable();
                properties["portName"] = portName;
                // The null client sink provider leaves the channel's client side at its default
                // formatter.
                return new IpcChannel(properties, null, CreateServerFormatter());
            }

            /// <summary>
            /// An empty bindToIP leaves bindTo out, as Mono fails on it.
            /// </summary>
            public static IChannel CreateTcpChannelRemotingSettings(int port, string bindToIP)
            {
                Hashtable properties = new Hashtable();
                properties["port"] = port;
                if (!string.IsNullOrEmpty(bindToIP))
                {
                    properties["bindTo"] = bindToIP;
                }
                return new TcpChannel(properties, null, CreateServerFormatter());
            }

            private static IServerChannelSinkProvider CreateServerFormatter()
            {
                // Full level lets incoming calls carry object references and types beyond the
                // limited set allowed at Low.
                return new BinaryServerFormatterSinkProvider() { TypeFilterLevel = TypeFilterLevel.Full };
            }
        }
    }
}
