/*
 * Returns the active NetworkListeners for one AddressFamily, such as InterNetwork or
 * InterNetworkV6.
 */
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public interface INetworkListenersProvider
    {
        NetworkListeners GetActiveNetworkListeners(AddressFamily ipVersion);
    }
}
