/*
 * Keeps CumulativeInterfaceInfo, the stored record of adapters' original DNS settings, and reads
 * stored interface infos back by interface index, both through the route interface info storage.
 * UnionDnsSettings reads the record, drops infos that are fake, already recorded or already
 * pointing at the agent, and rewrites the whole list only when something new remains. Agent
 * addresses come from configuration and from the registry Address values, compared as parsed
 * IPAddress values so that different textual forms of one address match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Routes;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsSettingsManager : IDnsSettingsManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IRouteInterfaceInfoStorage _routeInterfaceInfoStorage;

        public DnsSettingsManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IRouteInterfaceInfoStorage routeInterfaceInfoStorage)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _routeInterfaceInfoStorage = routeInterfaceInfoStorage;
        }

        /// <summary>
        /// Returns every info stored under regKey that has this index; there may be more than one
        /// or none.
        /// </summary>
        public IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(int index, string regKey)
        {
            return _routeInterfaceInfoStorage.GetStoredInterfaceInfos(regKey).Where(o => o.Index == index).ToList();
        }

        /// <summary>
        /// Adds adapters not seen before to CumulativeInterfaceInfo, the record of every adapter's
        /// original settings. Fake infos and infos already pointing at the agent hold no original
        /// settings and are left out; adapters already recorded keep their first record.
        /// </summary>
        public void UnionDnsSettings(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            var cumulative = _routeInterfaceInfoStorage.GetStoredInterfaceInfos(WindowsRegistryKey.CumulativeInterfaceInfo).ToList();
            var agentAddresses = GetAgentAddresses(_configuration, _windowsRegistry);
            var comparer = new DefaultRouteInterfaceInfoComparer();

            // An info is dropped if any one of its DNS servers is an agent address. The same
            // comparer checks against the record and removes duplicates within the batch, so the
            // first of several matching new infos is the one kept.
            var added = routeInterfaces.OrEmpty()
                .Where(o => o != null && !o.Fake && !o.DnsServers.OrEmpty().Any(s => IsAgentAddress(s, agentAddresses)))
                .Where(o => !cumulative.Contains(o, comparer))
                .Distinct(comparer)
                .ToList();
            if (added.Count == 0)
                return;

            // The existing entries are written back first and in their stored order, so earlier
            // records are never replaced.
            _routeInterfaceInfoStorage.StoreInterfaceInfo(cumulative.Concat(added), WindowsRegistryKey.CumulativeInterfaceInfo);
            _logger.Info($"Recorded DNS settings of new interfaces: {string.Join(", ", added.Select(o => $"{o.Name} ({o.InterfaceProtocol.ToIpString()})"))}");
        }

        /// <summary>
        /// The agent's own listening addresses: configured ones and those in registry Address/AddressIPv6.
        /// </summary>
        internal static List<IPAddress> GetAgentAddresses(IConfiguration configuration, IWindowsRegistry windowsRegistry)
        {
            // Missing or unparseable registry values become null and are removed. Distinct uses
            // IPAddress equality, so an address that is both configured and stored in the registry
            // appears once.
            return configuration.ListeningAddresses(InterfaceProtocolType.Ipv4).OrEmpty()
                .Concat(configuration.ListeningAddresses(InterfaceProtocolType.Ipv6).OrEmpty())
                .Concat(new[] { windowsRegistry.GetKeyValue(WindowsRegistryKey.Address, false), windowsRegistry.GetKeyValue(WindowsRegistryKey.AddressIpv6, false) })
                .Select(o => IPAddress.TryParse(o, out var address) ? address : null)
                .Where(o => o != null)
                .Distinct()
                .ToList();
        }

        internal static bool IsAgentAddress(string server, IEnumerable<IPAddress> agentAddresses)
        {
            // A server string that is not an IP address, such as a host name, never counts as the
            // agent's.
            return IPAddress.TryParse(server, out var address) && agentAddresses.Contains(address);
        }
    }
}
