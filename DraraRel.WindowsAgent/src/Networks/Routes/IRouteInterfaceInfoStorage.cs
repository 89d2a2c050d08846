/*
 * Saves and reloads DefaultRouteInterfaceInfo collections under a caller-supplied key, named as a
 * registry key.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface IRouteInterfaceInfoStorage
    {
        void StoreInterfaceInfo(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, string registryKey);
        IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(string registryKey);
    }
}
