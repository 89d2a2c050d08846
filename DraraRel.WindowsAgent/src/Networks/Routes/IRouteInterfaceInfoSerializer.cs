/*
 * Converts DefaultRouteInterfaceInfo to and from a string, and extracts IP address strings from a
 * string segment.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface IRouteInterfaceInfoSerializer
    {
        string Serialize(DefaultRouteInterfaceInfo interfaceInfo);
        DefaultRouteInterfaceInfo Deserialize(string serial);
        IEnumerable<string> ParseIpAddresses(string segment);
    }
}
