using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Routes;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class NetworkInterfaceProvider : INetworkInterfaceProvider
    {
        private static readonly InterfaceProtocolType[] Protocols = { InterfaceProtocolType.Ipv4, InterfaceProtocolType.Ipv6 };

        private readonly IRouteInterfaceInfoBuilder _routeInterfaceInfoBuilder;

        public NetworkInterfaceProvider(IRouteInterfaceInfoBuilder routeInterfaceInfoBuilder)
        {
            _routeInterfaceInfoBuilder = routeInterfaceInfoBuilder;
        }

        /// <summary>
        /// The adapter whose interface index for that protocol is the given one, or null.
        /// </summary>
        public NetworkInterface GetNetworkInterface(int index, InterfaceProtocolType protocol)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(o => o.Supports(protocol.ToComponent()) && GetIndex(o, protocol) == index);
        }

        /// <summary>
        /// Every non-loopback adapter, up or down, once per protocol it runs.
        /// </summary>
        public IEnumerable<DefaultRouteInterfaceInfo> GetAllInterfacesInfo(IDnsServersManager dnsServersManager)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(o => o.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(o => Protocols.Where(p => o.Supports(p.ToComponent()))
                    .Select(p => _routeInterfaceInfoBuilder.BuildDefaultRouteInterfaceInfo(o, GetIndex(o, p), p, dnsServersManager)))
                .ToList();
        }

        /// <summary>
        /// Windows numbers an adapter the same for both protocols, so a runtime without IPv6 properties
        /// (Mono) falls back to the IPv4 index. -1 when there is none.
        /// </summary>
        internal static int GetIndex(NetworkInterface networkInterface, InterfaceProtocolType protocol)
        {
            var properties = networkInterface.GetIPProperties();
            try
            {
                if (protocol == InterfaceProtocolType.Ipv6)
                    return properties.GetIPv6Properties()?.Index ?? -1;
            }
            catch (Exception)
            {
            }

            try
            {
                return properties.GetIPv4Properties()?.Index ?? -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }

    internal static class InterfaceProtocolTypeComponent
    {
        public static NetworkInterfaceComponent ToComponent(this InterfaceProtocolType protocol)
        {
            return protocol == InterfaceProtocolType.Ipv6 ? NetworkInterfaceComponent.IPv6 : NetworkInterfaceComponent.IPv4;
        }
    }
}
