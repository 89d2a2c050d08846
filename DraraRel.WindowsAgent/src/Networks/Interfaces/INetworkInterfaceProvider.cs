/*
 * Looks up a NetworkInterface by index and protocol. It also builds DefaultRouteInterfaceInfo for
 * every interface, with an IDnsServersManager passed in for DNS server data.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Routes;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public interface INetworkInterfaceProvider
    {
        NetworkInterface GetNetworkInterface(int index, InterfaceProtocolType protocol);
        IEnumerable<DefaultRouteInterfaceInfo> GetAllInterfacesInfo(IDnsServersManager dnsServersManager);
    }
}
