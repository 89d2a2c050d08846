/*
 * Asynchronously pings a host name or an IPAddress using a caller-supplied Ping and timeout, and
 * yields the PingReply.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IAddressPinger
    {
        Task<PingReply> PingAddress(Ping ping, string address, int timeout);
        Task<PingReply> PingAddress(Ping ping, IPAddress address, int timeout);
    }
}
