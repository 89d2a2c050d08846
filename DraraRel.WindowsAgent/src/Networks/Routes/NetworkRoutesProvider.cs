/*
 * Lists the adapters that carry a default route and compares two such lists to log what changed.
 * GetNetDefaultRoutes goes through the system's adapters and filters them by type, status and
 * gateways. It hands each kept adapter and protocol to the injected builder, together with the DNS
 * servers manager. IsNetworkUpdateRequired diffs a fresh list against an earlier snapshot, and
 * PrintNetworkChanges and InterfacesHaveDnsServersForProtocol are built on these two calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Interfaces;
using log4net;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// Default-route adapters: non-loopback adapters with a gateway of the protocol's family, one
    /// entry per adapter and protocol.
    /// </summary>
    public class NetworkRoutesProvider : INetworkRoutesProvider
    {
        private readonly ILog _logger;
        private readonly IRouteInterfaceInfoBuilder _routeInterfaceInfoBuilder;
        private readonly IDnsServersManager _dnsServersManager;

        public NetworkRoutesProvider(ILog logger, IRouteInterfaceInfoBuilder routeInterfaceInfoBuilder,
            IDnsServersManager dnsServersManager)
        {
            _logger = logger;
            _routeInterfaceInfoBuilder = routeInterfaceInfoBuilder;
            _dnsServersManager = dnsServersManager;
        }

        public IEnumerable<DefaultRouteInterfaceInfo> GetNetDefaultRoutes(bool ignoreInterfaceStatus)
        {
            var routes = new List<DefaultRouteInterfaceInfo>();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // && binds tighter than ||, so loopback adapters are always skipped and adapters
                // that are not up are skipped only when ignoreInterfaceStatus is false.
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    !ignoreInterfaceStatus && networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                var gateways = networkInterface.GetIPProperties().GatewayAddresses
                    .Select(o => o.Address)
                    .Where(o => o != null && !o.Equals(IPAddress.Any) && !o.Equals(IPAddress.IPv6Any))
                    .ToList();

                // An adapter with both an IPv4 and an IPv6 gateway yields two entries; a gateway
                // of one family never makes an entry for the other.
                foreach (var protocol in new[] { InterfaceProtocolType.Ipv4, InterfaceProtocolType.Ipv6 })
                {
                    var family = protocol == InterfaceProtocolType.Ipv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                    if (!gateways.Any(o => o.AddressFamily == family))
                        continue;

                    var index = NetworkInterfaceProvider.GetIndex(networkInterface, protocol);
                    // A negative index from GetIndex leaves this adapter and protocol without an
                    // entry.
                    if (index >= 0)
                        routes.Add(_routeInterfaceInfoBuilder.BuildDefaultRouteInterfaceInfo(networkInterface, index, protocol, _dnsServersManager));
                }
            }

            return routes;
        }

        /// <summary>
        /// Adapters count as the same when index, protocol, id and addresses match; DNS servers are not
        /// compared.
        /// </summary>
        public NetworkUpdateInfo IsNetworkUpdateRequired(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces,
            IEnumerable<DefaultRouteInterfaceInfo> originalRouteInterfaces)
        {
            var comparer = new DefaultRouteInterfaceInfoExtendedComparer();
            // Null entries are dropped and both sides are made into lists, so Contains can walk
            // them again and again.
            var current = routeInterfaces.OrEmpty().Where(o => o != null).ToList();
            var original = originalRouteInterfaces.OrEmpty().Where(o => o != null).ToList();

            // A difference taken both ways, quadratic in the list sizes. Example: original holds
            // index 12 IPv4, and current holds index 12 IPv4 and index 12 IPv6. Added gets the
            // IPv6 entry, removed stays empty, and UpdateRequired is true.
            var added = current.Where(o => !original.Contains(o, comparer)).ToList();
            var removed = original.Where(o => !current.Contains(o, comparer)).ToList();

            return new NetworkUpdateInfo
            {
                UpdateRequired = added.Count > 0 || removed.Count > 0,
                AddedInterfaces = added,
                RemovedInterfaces = removed
            };
        }

        public void PrintNetworkChanges(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos,
            IEnumerable<DefaultRouteInterfaceInfo> originalInterfaceInfos)
        {
            // Uses the same comparer, so a change in DNS servers alone is logged as no change.
            var update = IsNetworkUpdateRequired(interfaceInfos, originalInterfaceInfos);
            if (!update.UpdateRequired)
            {
                _logger.Debug("No network changes");
                return;
            }

            foreach (var info in update.AddedInterfaces)
                _logger.Info($"Network change, interface added: {Describe(info)}");
            foreach (var info in update.RemovedInterfaces)
                _logger.Info($"Network change, interface removed: {Describe(info)}");
        }

        public bool InterfacesHaveDnsServersForProtocol(InterfaceProtocolType protocolType)
        {
            // Passes false, so only adapters that are up count, and each call rebuilds every entry
            // through the builder.
            return GetNetDefaultRoutes(false).Any(o => o.InterfaceProtocol == protocolType && o.DnsServers.IsNotEmpty());
        }

        private static string Describe(DefaultRouteInterfaceInfo info)
        {
            return $"{info.Name} [{info.Index}, {info.InterfaceProtocol.ToIpString()}] {info.IpV4Address} {info.IpV6Address}, DNS: {string.Join(", ", info.DnsServers.OrEmpty())}";
        }
    }
}
