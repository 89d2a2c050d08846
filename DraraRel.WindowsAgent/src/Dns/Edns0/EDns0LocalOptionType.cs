/*
 * Numeric EDNS0 option codes, one for each piece of client, user, host or network data. All fall
 * within 65001–65534, the EDNS0 code block set aside for local or experimental use.
 */
namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public enum EDns0LocalOptionType : int
    {
        Guid = 65002,
        /// <summary>
        /// Written in hex but equal to 65003, so the codes from Guid through UserId run
        /// consecutively from 65002 to 65014.
        /// </summary>
        Username = 0xFDEB,
        Domain = 65004,
        IpV4Address = 65005,
        IpV6Address = 65006,
        HostName = 65007,
        OsVersion = 65008,
        OsName = 65009,
        ClientType = 65010,
        ClientVersion = 65011,
        ClientId = 65012,
        ClientMac = 65013,
        UserId = 65014,
        URLFilteringEDNS = 65333,
        URLFilteringEDNSResponse = 65401,
        DefaultRouteInterface = 65501,
        IpV4DnsServers = 65502,
        IpV6DnsServers = 65503,
        DefaultRouteInterfaceIpV4Address = 65504,
        DefaultRouteInterfaceIpV6Address = 65505,
        DefaultRouteInterfaceDhcpNetworkHint = 65506,
        DefaultRouteInterfaceName = 65507,
        LastApiSync = 65530,
        LocalDomains = 65531,
        AvailableDnsClientType = 65532,
        LoggedInUserSessionId = 65533
    }
}
