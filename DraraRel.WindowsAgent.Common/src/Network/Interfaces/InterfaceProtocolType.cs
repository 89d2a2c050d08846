namespace DraraRel.WindowsAgent.Common.Network.Interfaces;

/// <summary>
/// Represents protocol family of a network interface.
/// </summary>
public enum InterfaceProtocolType : int
{
    /// <summary>
    /// These numbers match the Windows address family codes, 2 for IPv4 and 23 for IPv6, so values
    /// taken from the OS map straight onto this enum.
    /// </summary>
    Ipv4 = 2,
    Ipv6 = 23
}
