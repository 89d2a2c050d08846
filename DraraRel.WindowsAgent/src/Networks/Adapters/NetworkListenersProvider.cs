/*
 * Reads the machine's active TCP and UDP listener endpoints through IPGlobalProperties and keeps
 * only those of the requested address family, returning them as a NetworkListeners.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkListenersProvider : INetworkListenersProvider
    {
        public NetworkListeners GetActiveNetworkListeners(AddressFamily ipVersion)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // The listener arrays are fetched here once, while the Where filters run lazily, so
            // each later enumeration re-filters this same snapshot.
            return new NetworkListeners()
            {
                TcpListeners = properties.GetActiveTcpListeners().Where(o => o.AddressFamily == ipVersion),
                UdpListeners = properties.GetActiveUdpListeners().Where(o => o.AddressFamily == ipVersion)
            };
        }
    }
}
