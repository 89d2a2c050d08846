using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class InterfaceProtocolTypeExtension
    {
        // return a string representation of the protocol without the AddressFamily prefix
        public static string ToIpString(this InterfaceProtocolType @this)
        {
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "IPv4";
                case InterfaceProtocolType.Ipv6:
                    return "IPv6";
                default:
                    return @this.ToString();
            }
        }

        // return a string representation of the protocol based on its db tcp key
        public static string ToTcpString(this InterfaceProtocolType @this)
        {
            // These are registry key names, so the strings must match Windows exactly: "Tcpip" for
            // IPv4 and "Tcpip6" for IPv6.
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "Tcpip";
                case InterfaceProtocolType.Ipv6:
                    return "Tcpip6";
                default:
                    return @this.ToString();
            }
        }

        // return a string representation of the protocol based on its db network hint key
        public static string ToDhcpHintString(this InterfaceProtocolType @this)
        {
            // Registry value name; note the IPv6 spelling "DhcpV6" uses an upper-case V.
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "DhcpNetworkHint";
                case InterfaceProtocolType.Ipv6:
                    return "DhcpV6NetworkHint";
                default:
                    return @this.ToString();
            }
        }

        // return a string representation of the protocol based on its db interface options key
        public static string ToDhcpInterfaceOptionsString(this InterfaceProtocolType @this)
        {
            // Registry value name; unlike the hint key, the IPv6 spelling "Dhcpv6" uses a
            // lower-case v.
            switch (@this)
            {
                case InterfaceProtocolType.Ipv4:
                    return "DhcpInterfaceOptions";
                case InterfaceProtocolType.Ipv6:
                    return "Dhcpv6InterfaceOptions";
                default:
                    return @this.ToString();
            }
        }
    }
}
