/*
 * Builds one DefaultRouteInterfaceInfo from a NetworkInterface, its index and its protocol, with
 * an IDnsServersManager supplied for DNS server data.
 */
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Dns;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface IRouteInterfaceInfoBuilder
    {
        DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(NetworkInterface networkInterface, int index,
            InterfaceProtocolType protocol, IDnsServersManager dnsServersManager);
    }
}
