/*
 * Removes the agent's listening addresses from the DNS server lists kept in the registry and in
 * the WMI adapter configurations. CleanInterfaces fetches the agent addresses once and walks each
 * protocol's interface keys and their subkeys through CleanNameServer. It then rewrites the WMI
 * server order of each adapter that lists an agent address. Values that hold no agent address are
 * not written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Adapters;
using log4net;

namespace DraraRel.WindowsAgent.Utils
{
    /// <summary>
    /// Takes the agent's own listening addresses out of every interface's DNS settings, so nothing
    /// keeps pointing at a proxy that is no longer running (e.g. after a crash with no backup left).
    /// </summary>
    public class DnsRegistryCleaner : IDnsRegistryCleaner
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IManagementObjectProvider _managementObjectProvider;

        public DnsRegistryCleaner(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IManagementObjectProvider managementObjectProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _managementObjectProvider = managementObjectProvider;
        }

        /// <summary>
        /// NameServer under Tcpip(6)\Parameters\Interfaces\{guid} and its network-hint subkeys, and the
        /// DNSServerSearchOrder of every WMI adapter configuration: agent addresses are removed and the
        /// rest written back (nothing left means automatic servers).
        /// </summary>
        public void CleanInterfaces()
        {
            var agentAddresses = DnsSettingsManager.GetAgentAddresses(_configuration, _windowsRegistry);
            // With no agent addresses nothing could match, so neither the registry nor WMI is
            // touched.
            if (agentAddresses.Count == 0)
                return;

            foreach (var protocol in new[] { InterfaceProtocolType.Ipv4, InterfaceProtocolType.Ipv6 })
            {
                // Each protocol has its own try, so a failure under IPv4 still lets IPv6 be
                // cleaned.
                try
                {
                    var interfacesPath = TcpipInterfaceKeys.InterfacesPath(_windowsRegistry, protocol);
                    foreach (var guid in _windowsRegistry.GetSubKeyNames(interfacesPath).OrEmpty())
                    {
                        var interfacePath = $@"{interfacesPath}\{guid}";
                        CleanNameServer(interfacePath, agentAddresses);
                        // Every direct subkey of an interface key is cleaned as well, one level
                        // deep.
                        foreach (var hint in _windowsRegistry.GetSubKeyNames(interfacePath).OrEmpty())
                            CleanNameServer($@"{interfacePath}\{hint}", agentAddresses);
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug($"Failed to clean {protocol} interface keys", e);
                }
            }

            // One try covers the whole WMI pass, so an exception on one adapter stops the adapters
            // after it.
            try
            {
                foreach (var adapterConfiguration in _managementObjectProvider.FindManagementObjects("SELECT * FROM Win32_NetworkAdapterConfiguration"))
                {
                    var servers = adapterConfiguration.GetValueOrNull("DNSServerSearchOrder") as string[];
                    // Adapters whose list is missing or holds no agent address are not written.
                    if (servers != null && servers.Any(o => DnsSettingsManager.IsAgentAddress(o, agentAddresses)))
                    {
                        var rest = servers.Where(o => !DnsSettingsManager.IsAgentAddress(o, agentAddresses)).ToList();
                        var result = _managementObjectProvider.SetDnsServerSearchOrder(adapterConfiguration, rest);
                        // The WMI return code is only logged; the loop goes on whatever it is.
                        _logger.Info($"Removed agent addresses from the DNS servers of adapter {adapterConfiguration.GetValueOrNull("Description")}: '{string.Join(",", rest)}' (code {result})");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to clean adapters' DNS servers", e);
            }
        }

        private void CleanNameServer(string path, List<IPAddress> agentAddresses)
        {
            // A missing NameServer value reads as an empty string.
            var servers = TcpipInterfaceKeys.SplitServers(_windowsRegistry.GetString(path, "NameServer", ""));
            if (!servers.Any(o => DnsSettingsManager.IsAgentAddress(o, agentAddresses)))
                return;

            var rest = string.Join(",", servers.Where(o => !DnsSettingsManager.IsAgentAddress(o, agentAddresses)));
            _windowsRegistry.SetString(path, "NameServer", rest);
            _logger.Info($"Removed agent addresses from NameServer of {path}: '{rest}'");
        }
    }
}
