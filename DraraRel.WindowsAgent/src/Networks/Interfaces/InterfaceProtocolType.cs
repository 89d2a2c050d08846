/*
 * Gives IPv4 and IPv6 fixed numeric values that casts to int keep.
 */
namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public enum InterfaceProtocolType
    {
        Ipv4 = 2,
        Ipv6 = 23
    }
}
