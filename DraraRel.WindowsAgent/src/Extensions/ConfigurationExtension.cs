/*
 * Selects the IPv4 or IPv6 variant of configuration lists: listening addresses and local domains
 * by InterfaceProtocolType, plain and TLS DNS servers by an ip-version string. Each selector
 * returns null for any value it does not handle, so callers must check for null before
 * enumerating. The TLS selector filters one shared list by address family, while the others pick
 * between two separate configured lists.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ConfigurationExtension
    {
        /// <summary>
        /// Any InterfaceProtocolType other than Ipv4 or Ipv6 falls through to null.
        /// </summary>
        public static IEnumerable<string> ListeningAddresses(this IConfiguration @this, InterfaceProtocolType ip)
        {
            switch (ip)
            {
                case InterfaceProtocolType.Ipv4:
                    return @this.ListeningAddresses;
                case InterfaceProtocolType.Ipv6:
                    return @this.ListeningAddressesIpv6;
            }
            
            return null;
        }

        /// <summary>
        /// Same mapping as ListeningAddresses: Ipv4 picks LocalDomains, Ipv6 picks
        /// LocalDomainsIpv6, anything else gives null.
        /// </summary>
        public static IEnumerable<string> LocalDomains(this IConfiguration @this, InterfaceProtocolType ip)
        {
            switch (ip)
            {
                case InterfaceProtocolType.Ipv4:
                    return @this.LocalDomains;
                case InterfaceProtocolType.Ipv6:
                    return @this.LocalDomainsIpv6;
            }
            
            return null;
        }

        // return a collection of valid dns servers based on ip version
        public static IEnumerable<IPAddress> DnsServers(this IConfiguration @this, string ipVersion)
        {
            // "ipv6" returns the IPv6 list. Matching is case-sensitive, and
            // "ipv6-ipv4" or any other value returns null.
            switch (ipVersion)
            {
                case "ipv6":
                    return @this.IPv6DnsServers;
                case "ipv4":
                    return @this.IPv4DnsServers;
            }

            return null;
        }

        // return a collection of valid tls dns servers based on ip version
        public static IEnumerable<TlsUpstreamServer> TlsDnsServers(this IConfiguration @this, string ipVersion)
        {
            // Matching is exact and case-sensitive, as in DnsServers, so "IPv4" or "ipv6-ipv4"
            // returns null even though StringExtension.IsValidIpVersion accepts them.
            switch (ipVersion)
            {
                case "ipv6":
                    return @this.TlsDnsServers.Where(o => o.IPAddress.AddressFamily == AddressFamily.InterNetworkV6);
                case "ipv4":
                    return @this.TlsDnsServers.Where(o => o.IPAddress.AddressFamily == AddressFamily.InterNetwork);
            }

            return null;
        }
    }
}
