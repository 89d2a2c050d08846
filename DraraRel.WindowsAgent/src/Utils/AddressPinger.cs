using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    /// <summary>
    /// Sends one echo request through the caller's Ping; a failure to send surfaces as a faulted task.
    /// </summary>
    public class AddressPinger : IAddressPinger
    {
        public Task<PingReply> PingAddress(Ping ping, string address, int timeout)
        {
            return ping.SendPingAsync(address, timeout);
        }

        public Task<PingReply> PingAddress(Ping ping, IPAddress address, int timeout)
        {
            return ping.SendPingAsync(address, timeout);
        }
    }
}
