/*
 * Loopback address constants: IPv4, plus compressed and fully expanded IPv6 spellings.
 */
namespace DraraRel.WindowsAgent.Common.Dns
{
    public class LoopbackIp
    {
        public const string Ipv4 = "127.0.0.1";
        public const string Ipv6Short = "::1";
        public const string Ipv6Long = "0:0:0:0:0:0:0:1";
    }
}
