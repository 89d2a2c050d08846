using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// Keeps a list of interface infos in one string value under the agent's registry key, the
    /// serialized entries joined by ';'.
    /// </summary>
    public class RouteInterfaceInfoStorage : IRouteInterfaceInfoStorage
    {
        private const char EntrySeparator = ';';

        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IRouteInterfaceInfoSerializer _routeInterfaceInfoSerializer;

        public RouteInterfaceInfoStorage(IWindowsRegistry windowsRegistry, IRouteInterfaceInfoSerializer routeInterfaceInfoSerializer)
        {
            _windowsRegistry = windowsRegistry;
            _routeInterfaceInfoSerializer = routeInterfaceInfoSerializer;
        }

        /// <summary>
        /// Replaces the value; null or no infos store an empty string.
        /// </summary>
        public void StoreInterfaceInfo(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, string registryKey)
        {
            var serials = (interfaceInfos ?? Enumerable.Empty<DefaultRouteInterfaceInfo>())
                .Where(o => o != null)
                .Select(_routeInterfaceInfoSerializer.Serialize);

            _windowsRegistry.SetKeyValue(registryKey, string.Join(EntrySeparator.ToString(), serials));
        }

        /// <summary>
        /// Entries that cannot be read are skipped; a missing value gives an empty list.
        /// </summary>
        public IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(string registryKey)
        {
            var value = _windowsRegistry.GetKeyValue(registryKey, false) ?? string.Empty;

            return value.Split(new[] { EntrySeparator }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(_routeInterfaceInfoSerializer.Deserialize)
                .Where(o => o != null)
                .ToList();
        }
    }
}
