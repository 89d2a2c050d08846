using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// One adapter on a default route for one protocol, with the DNS settings the agent backs up,
    /// replaces and restores. Fake entries stand for dashboard local resolvers, not adapters.
    /// </summary>
    public class DefaultRouteInterfaceInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Guid { get; set; }
        public InterfaceProtocolType InterfaceProtocol { get; set; }
        public string IpV4Address { get; set; }
        public string IpV6Address { get; set; }
        public string MacAddress { get; set; }
        public string DnsServerType { get; set; }
        public string DhcpNetworkHint { get; set; }
        public IEnumerable<string> DnsServers { get; set; }
        public IEnumerable<string> DnsSuffixes { get; set; }
        public IEnumerable<string> UniqueDnsSuffixes { get; set; }
        public bool Fake { get; set; }
    }
}
