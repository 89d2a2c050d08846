/*
 * Holds the two string values used to name DNS server types.
 */
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsServerType
    {
        public const string DHCP = "DHCP";
        public const string Static = "Static";
    }
}
