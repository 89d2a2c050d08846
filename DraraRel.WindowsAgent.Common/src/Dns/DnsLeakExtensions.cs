/*
 * Checks whether a list of DNS server addresses contains a leak-plug address. For IPv4 that is the
 * all-zero address; for IPv6 it is one of three spellings of the unspecified address. Matching is
 * plain string equality through IsIntersect, so any other spelling, such as "0::0", is not
 * matched.
 */
using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.Common.Dns
{
    public static class DnsLeakExtensions
    {
        private static readonly HashSet<string> DnsLeakPlugIpv4Addresses = new HashSet<string> { DnsLeakPlugIp.Ipv4 };
        private static readonly HashSet<string> DnsLeakPlugIpv6Addresses = new HashSet<string> { DnsLeakPlugIp.Ipv6UltraShort, DnsLeakPlugIp.Ipv6Short, DnsLeakPlugIp.Ipv6Long };


        /// <summary>
        /// A null list gives false, because IsIntersect treats a null receiver as empty.
        /// </summary>
        public static bool ContainsDnsLeakPlugIpv4Address(this IEnumerable<string> dnsServers)
        {
            return dnsServers.IsIntersect(DnsLeakPlugIpv4Addresses);
        }

        public static bool ContainsDnsLeakPlugIpv6Address(this IEnumerable<string> dnsServers)
        {
            return dnsServers.IsIntersect(DnsLeakPlugIpv6Addresses);
        }

        /// <summary>
        /// Any protocol value other than Ipv4 falls through to the IPv6 check.
        /// </summary>
        public static bool ContainsDNSLeakPlug(this IEnumerable<string> dnsServers, InterfaceProtocolType protocol)
        {
            return protocol == InterfaceProtocolType.Ipv4
                ? dnsServers.ContainsDnsLeakPlugIpv4Address()
                : dnsServers.ContainsDnsLeakPlugIpv6Address();
        }
    }

    public class DnsLeakPlugIp
    {
        public const string Ipv4 = "0.0.0.0";
        public const string Ipv6UltraShort = "::";
        public const string Ipv6Short = "::0";
        public const string Ipv6Long = "0:0:0:0:0:0:0:0";
    }
}
