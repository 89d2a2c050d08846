using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// Result of comparing the current default-route adapters with the previous snapshot.
    /// </summary>
    public class NetworkUpdateInfo
    {
        public bool UpdateRequired { get; set; }
        public IEnumerable<DefaultRouteInterfaceInfo> AddedInterfaces { get; set; }
        public IEnumerable<DefaultRouteInterfaceInfo> RemovedInterfaces { get; set; }
    }
}
