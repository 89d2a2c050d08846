/*
 * Adapter-level helpers: choosing IPv4 or IPv6 listening addresses for a port and DNS server,
 * flushing DNS, classifying internal IP addresses, and fetching a WMI adapter configuration object
 * by index.
 */
using System.Management;
using System.Net;

namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public interface INetworkAdapterProvider
    {
        string GetListeningAddress(int port, Dns.ListeningDnsServer listeningDnsServer);
        string GetListeningAddressIpv6(int port, Dns.ListeningDnsServer listeningDnsServer);
        void FlushDns();
        bool IsInternalIpAddress(IPAddress ip);
        ManagementObject GetNetworkAdapterConfiguration(int index);
    }
}
