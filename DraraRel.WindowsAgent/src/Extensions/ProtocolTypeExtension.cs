/*
 * Turns socket protocol types into short labels for TCP and UDP.
 */
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ProtocolTypeExtension
    {
        public static string ToFriendlyString(this ProtocolType @this)
        {
            switch (@this)
            {
                case ProtocolType.Tcp:
                    return "TCP";
                case ProtocolType.Udp:
                    return "UDP";
                default:
                    // Other types keep their enum name, e.g. ProtocolType.Icmp gives "Icmp".
                    return @this.ToString();
            }
        }
    }
}
