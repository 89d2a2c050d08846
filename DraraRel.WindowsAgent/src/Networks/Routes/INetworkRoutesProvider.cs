/*
 * Route-level contract: it lists default-route interfaces, optionally ignoring interface status.
 * It compares a new interface list against a previous one to produce a NetworkUpdateInfo, logs the
 * differences between two lists, and checks interfaces for DNS servers of a given protocol.
 */
using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface INetworkRoutesProvider
    {
        IEnumerable<DefaultRouteInterfaceInfo> GetNetDefaultRoutes(bool ignoreInterfaceStatus);

        NetworkUpdateInfo IsNetworkUpdateRequired(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces,
            IEnumerable<DefaultRouteInterfaceInfo> originalRouteInterfaces);

        void PrintNetworkChanges(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos,
            IEnumerable<DefaultRouteInterfaceInfo> originalInterfaceInfos);

        bool InterfacesHaveDnsServersForProtocol(InterfaceProtocolType protocolType);
    }
}
