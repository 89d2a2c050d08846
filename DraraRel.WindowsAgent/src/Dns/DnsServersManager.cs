/*
 * Reads and writes the DNS server lists of network adapters for IPv4 and IPv6, plus the
 * per-network copies Windows keeps in subkeys of an interface's registry key. IPv4 goes through
 * the adapter's WMI configuration object, while IPv6 reads the interface key's NameServer value
 * (falling back to the addresses the interface reports) and writes that same value. Interfaces are
 * looked up by index through the interface provider, and its Id is the GUID used in registry paths
 * built by TcpipInterfaceKeys. Every registry write of a server list goes through WriteNameServer,
 * so an empty list always writes an empty NameServer. GetDnsServers and the setters, apart from
 * SetDnsServersOnDhcpNetworkHints, log failures and return an empty list, false or nothing instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    /// <summary>
    /// Adapters' DNS servers: IPv4 through WMI (Win32_NetworkAdapterConfiguration), IPv6 through the
    /// Tcpip6 interface keys. An empty server list means automatic (DHCP-provided) servers.
    /// </summary>
    public class DnsServersManager : IDnsServersManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly IManagementObjectProvider _managementObjectProvider;
        private readonly INetworkInterfaceProvider _networkInterfaceProvider;

        public DnsServersManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            INetworkAdapterProvider networkAdapterProvider, IManagementObjectProvider managementObjectProvider,
            INetworkInterfaceProvider networkInterfaceProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _networkAdapterProvider = networkAdapterProvider;
            _managementObjectProvider = managementObjectProvider;
            _networkInterfaceProvider = networkInterfaceProvider;
        }

        /// <summary>
        /// Any exception yields an empty list, so callers cannot tell a failed read from automatic
        /// servers.
        /// </summary>
        public IEnumerable<string> GetDnsServers(int index, InterfaceProtocolType protocol)
        {
            try
            {
                if (protocol == InterfaceProtocolType.Ipv4)
                {
                    // The as cast turns a missing or non-array value into null, which OrEmpty
                    // turns into an empty list; blank entries are dropped.
                    var servers = _networkAdapterProvider.GetNetworkAdapterConfiguration(index).GetValueOrNull("DNSServerSearchOrder") as string[];
                    return servers.OrEmpty().Where(o => o.IsNotEmpty()).ToList();
                }

                var networkInterface = _networkInterfaceProvider.GetNetworkInterface(index, protocol);
                if (networkInterface == null)
                    return new List<string>();

                // A missing NameServer value reads as "" and falls through to the servers the
                // interface reports.
                var nameServer = _windowsRegistry.GetString(TcpipInterfaceKeys.InterfacePath(_windowsRegistry, protocol, networkInterface.Id), "NameServer", "");
                if (nameServer.IsNotEmpty())
                    return TcpipInterfaceKeys.SplitServers(nameServer);

                // Windows lists fec0:0:0:ffff::1-3 when an adapter has no IPv6 DNS server at all.
                return networkInterface.GetIPProperties().DnsAddresses
                    .Where(o => o.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(o => o.ToString().Split('%')[0])
                    .Where(o => !o.StartsWith("fec0:0:0:ffff::", StringComparison.OrdinalIgnoreCase))
                    .Distinct().ToList();
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to read {protocol.ToIpString()} DNS servers of interface {index}", e);
                return new List<string>();
            }
        }

        /// <summary>
        /// With dhcp set and a network hint, the hint's own settings get the same servers, since
        /// Windows applies those when that network connects.
        /// </summary>
        public bool SetDnsServers(int index, InterfaceProtocolType protocol, IEnumerable<string> servers,
            string dhcpNetworkHint, bool dhcp)
        {
            // Blank entries are dropped, so an empty or all-blank input sets automatic servers;
            // text is used only in log messages.
            var list = servers.OrEmpty().Where(o => o.IsNotEmpty()).ToList();
            var text = list.Count > 0 ? string.Join(",", list) : "automatic";
            try
            {
                // The GUID comes from the interface provider; for IPv4 it falls back to the WMI
                // SettingID, so hint copies can still be written when the interface lookup fails.
                var guid = _networkInterfaceProvider.GetNetworkInterface(index, protocol)?.Id;
                if (protocol == InterfaceProtocolType.Ipv4)
                {
                    var adapter = _networkAdapterProvider.GetNetworkAdapterConfiguration(index);
                    guid = guid ?? adapter.GetValueOrNull("SettingID") as string;
                    // 0 done, 1 done after a reboot; anything else is a WMI error code.
                    var result = adapter == null ? -1 : _managementObjectProvider.SetDnsServerSearchOrder(adapter, list);
                    if (result != 0 && result != 1)
                    {
                        _logger.Warn($"Setting IPv4 DNS servers {text} on interface {index} failed ({result})");
                        return false;
                    }
                }
                else if (guid == null)
                {
                    // Without a GUID there is no registry path for IPv6, so the call fails before
                    // anything is written.
                    _logger.Warn($"No IPv6 interface {index}, DNS servers {text} not set");
                    return false;
                }
                else
                {
                    // An empty list writes an empty NameServer, which GetDnsServers reads back as
                    // automatic.
                    WriteNameServer(TcpipInterfaceKeys.InterfacePath(_windowsRegistry, protocol, guid), list);
                }

                _logger.Info($"Set {protocol.ToIpString()} DNS servers of interface {index} to {text}");
                // Hint copies are written only after the adapter itself was set. If a hint write
                // still fails after its retries, the catch below returns false even though the
                // adapter's servers were already changed.
                if (dhcp && dhcpNetworkHint.IsNotEmpty() && guid != null)
                    SetDnsServersOnDhcpNetworkHints(protocol, guid, new[] { dhcpNetworkHint }, list);

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to set {protocol.ToIpString()} DNS servers {text} on interface {index}", e);
                return false;
            }
        }

        /// <summary>
        /// For adapters WMI cannot reach (down or gone): the servers go straight into the registry.
        /// </summary>
        public void SetDnsServersOnProblematicInterface(InterfaceProtocolType protocol, string guid, string hint,
            IEnumerable<string> servers)
        {
            try
            {
                // The hint copy runs only if this write does not throw; the caller's guid is used
                // as given, with no lookup of the interface.
                WriteNameServer(TcpipInterfaceKeys.InterfacePath(_windowsRegistry, protocol, guid), servers);
                if (hint.IsNotEmpty())
                    SetDnsServersOnDhcpNetworkHints(protocol, guid, new[] { hint }, servers);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to set {protocol.ToIpString()} NameServer of interface {guid}", e);
            }
        }

        /// <summary>
        /// Loopback entries stand for the agent's own listener: each becomes the listening address the
        /// agent uses for that protocol (registry Address / AddressIPv6, else the configured ones).
        /// Not meant for lists of original servers, which may hold real loopback resolvers.
        /// </summary>
        public IEnumerable<string> ResolveLoopbackAddress(InterfaceProtocolType protocol, IEnumerable<string> servers)
        {
            var current = _windowsRegistry.GetKeyValue(protocol == InterfaceProtocolType.Ipv4 ? WindowsRegistryKey.Address : WindowsRegistryKey.AddressIpv6, false);
            var listening = IPAddress.TryParse(current, out _) ? new[] { current } : _configuration.ListeningAddresses(protocol).OrEmpty();

            return servers.OrEmpty()
                .SelectMany(o => IPAddress.TryParse(o, out var address) && IPAddress.IsLoopback(address) ? listening : new[] { o })
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Windows keeps per-network DNS settings in subkeys of the interface key named by the network
        /// hint. Each write is retried SetDnsServersOnDhcpNetworkHintRetries times.
        /// </summary>
        public void SetDnsServersOnDhcpNetworkHints(InterfaceProtocolType protocol, string guid,
            IEnumerable<string> dhcpNetworkHint, IEnumerable<string> servers)
        {
            // Blank hints are skipped; hints are processed in order, and a hint that keeps failing
            // stops the rest.
            foreach (var hint in dhcpNetworkHint.OrEmpty().Where(o => o.IsNotEmpty()))
            {
                // The loop ends only through break on success or an exception that escapes the
                // filter. With 3 retries, attempts 1 and 2 log, sleep and retry, and a failure on
                // attempt 3 propagates to the caller. With a setting of 1 or less, the first
                // failure propagates.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        WriteNameServer($@"{TcpipInterfaceKeys.InterfacePath(_windowsRegistry, protocol, guid)}\{hint}", servers);
                        break;
                    }
                    catch (Exception e) when (attempt < _configuration.SetDnsServersOnDhcpNetworkHintRetries)
                    {
                        _logger.Debug($"Failed to set NameServer of network hint {hint} (attempt {attempt})", e);
                        Thread.Sleep(_configuration.SetDnsServersOnDhcpNetworkHintRetriesInterval);
                    }
                }
            }
        }

        public void ResetInterfaceNetworkDHCPHints(InterfaceProtocolType interfaceProtocol, string guid)
        {
            try
            {
                var path = TcpipInterfaceKeys.InterfacePath(_windowsRegistry, interfaceProtocol, guid);
                // Every subkey counts as a network hint. Only those that hold a NameServer value
                // are blanked, and the value is set to an empty string rather than deleted.
                foreach (var hint in _windowsRegistry.GetSubKeyNames(path).OrEmpty())
                {
                    if (_windowsRegistry.ExistsKey($@"{path}\{hint}", "NameServer"))
                        WriteNameServer($@"{path}\{hint}", null);
                }
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to reset network hints of interface {guid}", e);
            }
        }

        /// <summary>
        /// A null list writes an empty string. Comma-joined output is a format SplitServers reads
        /// back.
        /// </summary>
        private void WriteNameServer(string path, IEnumerable<string> servers)
        {
            var value = string.Join(",", servers.OrEmpty().Where(o => o.IsNotEmpty()));
            _windowsRegistry.SetString(path, "NameServer", value);
            _logger.Debug($"NameServer of {path} set to '{value}'");
        }
    }

    /// <summary>
    /// The Windows TCP/IP interface keys: HKLM\SYSTEM\CurrentControlSet\Services\Tcpip(6)\Parameters\Interfaces\{guid}.
    /// </summary>
    internal static class TcpipInterfaceKeys
    {
        public static string InterfacesPath(IWindowsRegistry windowsRegistry, InterfaceProtocolType protocol)
        {
            return $@"{windowsRegistry.RegistryServicePath}\{protocol.ToTcpString()}\Parameters\Interfaces";
        }

        public static string InterfacePath(IWindowsRegistry windowsRegistry, InterfaceProtocolType protocol, string guid)
        {
            return $@"{InterfacesPath(windowsRegistry, protocol)}\{guid}";
        }

        /// <summary>
        /// NameServer values hold addresses separated by commas or spaces.
        /// </summary>
        public static List<string> SplitServers(string value)
        {
            return (value ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
