/*
 * Declares reading stored route interface records by index and registry key, and merging their DNS
 * settings.
 */
using DraraRel.WindowsAgent.Networks.Routes;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsSettingsManager
    {
        IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(int index, string regKey);
        void UnionDnsSettings(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces);
    }
}
