/*
 * Declares reading and writing of DNS server lists by interface index and protocol, plus DHCP
 * network-hint variants, problematic interfaces addressed by GUID, loopback resolution and hint
 * reset.
 */
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsServersManager
    {
        IEnumerable<string> GetDnsServers(int index, InterfaceProtocolType protocol);
        /// <summary>
        /// Returns a bool and takes both a single DHCP hint and a dhcp flag alongside the servers.
        /// </summary>
        bool SetDnsServers(int index, InterfaceProtocolType protocol, IEnumerable<string> servers,
            string dhcpNetworkHint, bool dhcp);
        void SetDnsServersOnProblematicInterface(InterfaceProtocolType protocol, string guid,
            string hint, IEnumerable<string> servers);
        IEnumerable<string> ResolveLoopbackAddress(InterfaceProtocolType protocol, IEnumerable<string> servers);
        
        /// <summary>
        /// Takes several hints for one interface GUID, unlike the single hint of
        /// SetDnsServersOnProblematicInterface.
        /// </summary>
        void SetDnsServersOnDhcpNetworkHints(InterfaceProtocolType protocol, 
            string guid, IEnumerable<string> dhcpNetworkHint, IEnumerable<string> servers);
        void ResetInterfaceNetworkDHCPHints(InterfaceProtocolType interfaceProtocol, string guid);
    }
}
