/*
 * Groups three concurrent dictionaries: option values of any type keyed by EDNS0 local option
 * type, local IP address strings mapped to integers, and default-route interface lists keyed by
 * integer.
 */
using DraraRel.WindowsAgent.Networks.Routes;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public class Edns0Info
    {
        public ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; set; }
        public ConcurrentDictionary<string, int> LocalIpAddresses { get; set; }
        public ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; set; }
    }
}
