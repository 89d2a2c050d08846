/*
 * Builds one default-route entry for an adapter and protocol from three sources: the .NET adapter
 * properties, the WMI adapter configuration looked up by index, and the adapter's TCP/IP registry
 * key. Addresses, MAC, DNS servers and suffixes are gathered first. The registry then decides
 * whether the servers count as set by hand and which DHCP hint applies.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using log4net;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public class RouteInterfaceInfoBuilder : IRouteInterfaceInfoBuilder
    {
        private readonly ILog _logger;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly INetworkAdapterProvider _networkAdapterProvider;

        public RouteInterfaceInfoBuilder(ILog logger, IWindowsRegistry windowsRegistry, INetworkAdapterProvider networkAdapterProvider)
        {
            _logger = logger;
            _windowsRegistry = windowsRegistry;
            _networkAdapterProvider = networkAdapterProvider;
        }

        public DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(NetworkInterface networkInterface, int index,
            InterfaceProtocolType protocol, IDnsServersManager dnsServersManager)
        {
            var properties = networkInterface.GetIPProperties();
            var addresses = properties.UnicastAddresses.Select(o => o.Address).ToList();
            // OrderBy is stable, so the first IPv6 address that is not link-local, in the
            // adapter's order, wins; a link-local address is used only when there is no other.
            var ipv6 = addresses.Where(o => o.AddressFamily == AddressFamily.InterNetworkV6)
                .OrderBy(o => o.IsIPv6LinkLocal ? 1 : 0).FirstOrDefault();
            var mac = networkInterface.GetPhysicalAddress().GetAddressBytes();
            // Made into a list once, so the Count check below and the stored list are the same
            // sequence.
            var dnsServers = dnsServersManager.GetDnsServers(index, protocol).ToList();

            // The adapter's own suffixes (connection-specific) and the search list that applies to it.
            var adapterConfiguration = GetAdapterConfiguration(index);
            // The connection-specific suffix and the WMI DNSDomain both go through CleanDomain,
            // blanks are dropped and duplicates merged. Example: a DnsSuffix and a DNSDomain of
            // "corp.example" give one unique suffix.
            var uniqueSuffixes = new[] { properties.DnsSuffix, adapterConfiguration.GetValueOrNull("DNSDomain") as string }
                .Select(o => o.CleanDomain()).Where(o => o.IsNotEmpty()).Distinct().ToList();
            // A missing search order becomes an empty array, so the concatenation below never
            // meets null.
            var searchSuffixes = (adapterConfiguration.GetValueOrNull("DNSDomainSuffixSearchOrder") as string[] ?? new string[0])
                .Select(o => o.CleanDomain()).Where(o => o.IsNotEmpty());

            // GetSubKeyNames gives null when the interface key does not exist (no Windows TCP/IP settings).
            var keyPath = TcpipInterfaceKeys.InterfacePath(_windowsRegistry, protocol, networkInterface.Id);
            var keyExists = _windowsRegistry.GetSubKeyNames(keyPath) != null;
            var hint = _windowsRegistry.GetString(keyPath, protocol.ToDhcpHintString(), null);

            return new DefaultRouteInterfaceInfo
            {
                Index = index,
                Name = networkInterface.Name,
                Description = networkInterface.Description,
                Guid = networkInterface.Id,
                InterfaceProtocol = protocol,
                IpV4Address = addresses.FirstOrDefault(o => o.AddressFamily == AddressFamily.InterNetwork)?.ToString(),
                IpV6Address = ipv6?.ToString().Split('%')[0],
                MacAddress = mac.Length == 0 ? null : string.Join(":", mac.Select(o => o.ToString("X2"))),
                // Windows: a NameServer value means servers set by hand. Without the TCP/IP key (not
                // Windows) servers that are there count as set, so a restore writes them back as they were.
                DnsServerType = (keyExists ? _windowsRegistry.GetString(keyPath, "NameServer", null).IsNotEmpty() : dnsServers.Count > 0) ? DnsServerType.Static : DnsServerType.DHCP,
                DhcpNetworkHint = hint.IsNotEmpty() ? hint : null,
                DnsServers = dnsServers,
                DnsSuffixes = uniqueSuffixes.Concat(searchSuffixes).Distinct().ToList(),
                UniqueDnsSuffixes = uniqueSuffixes,
                Fake = false
            };
        }

        private System.Management.ManagementObject GetAdapterConfiguration(int index)
        {
            try
            {
                return _networkAdapterProvider.GetNetworkAdapterConfiguration(index);
            }
            catch (Exception e)
            {
                // A failed WMI read is logged at debug level and returned as null instead of being
                // thrown.
                _logger.Debug($"Failed to read the adapter configuration of interface {index}", e);
                return null;
            }
        }
    }
}
