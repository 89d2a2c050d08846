/*
 * Holds the TCP and UDP endpoints that have active listeners and renders them as one text block.
 * The two Exists checks treat a null sequence and an empty one alike, as having no listeners.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkListeners
    {
        public IEnumerable<IPEndPoint> TcpListeners { get; set; }
        public IEnumerable<IPEndPoint> UdpListeners { get; set; }

        public override string ToString()
        {
            var resultString = "\nTCP Listeners:";
            foreach (var listener in TcpListeners)
                resultString += $" [{listener.Address}:{listener.Port}]";

            resultString += "\nUDP Listeners:";
            foreach (var listener in UdpListeners)
                resultString += $" [{listener.Address}:{listener.Port}]";

            return resultString;
        }

        public bool TcpListenersExists()
        {
            return TcpListeners != null && TcpListeners.Count() > 0;
        }

        public bool UdpListenersExists()
        {
            return UdpListeners != null && UdpListeners.Count() > 0;
        }
    }
}
