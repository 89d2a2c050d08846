using ARSoft.Tools.Net.Dns;
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Common.Dns
{
    /// <summary>
    /// 53 is the standard DNS port for UDP and TCP, and 853 is the standard DNS over TLS port.
    /// </summary>
    public enum DnsPort : int
    {
        Default = 53,
        Tls = 853
    }

    /// <summary>
    /// Each member has an explicit number, so reordering the members keeps every value the same.
    /// </summary>
    public enum DnsClientType : int
    {
        /// <summary>
        /// None is zero, so a default or unset client type reads as None rather than a real
        /// transport.
        /// </summary>
        None = 0,
        /// <summary>
        /// DNS over TLS
        /// Uses 853 port.
        /// </summary>
        DnsOverTls = 1,
        /// <summary>
        /// Uses 53 port. 
        /// </summary>
        Udp = 2,
        /// <summary>
        /// Uses 53 port. 
        /// </summary>
        Tcp = 3,
        /// <summary>
        /// Local and LocalIpv6 have no port noted beside them, unlike the other members.
        /// </summary>
        Local = 4,

        LocalIpv6 = 5,
    }

    /// <summary>
    /// Custom DNS QUERY clients factory
    /// </summary>
    public interface IDnsClientFactory
    {
        /// <summary>
        /// <para>Create a DNS over UDP client.</para>
        /// </summary>
        /// <param name="host">Host to query.</param>
        /// <param name="port">Port</param>
        /// <param name="timeout">Time retries in seconds.</param>
        /// <param name="udpEnabled">Use UDP port.</param>
        /// <param name="tcpEnabled">Use TCP port.</param>
        /// <param name="reuseTcpEnabled">Listen from TCP port.</param>
        /// <param name="ignoreInconclusiveDNSResolution">Ignores inconsistent DNS response</param>
        IDnsClientBase Create(string host, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);

        /// <summary>
        /// <para>Create a DNS over UDP client.</para>
        /// </summary>
        /// <param name="hosts">Hosts to query.</param>
        /// <param name="port">Port</param>
        /// <param name="timeout">Time retries in seconds.</param>
        /// <param name="udpEnabled">Use UDP port.</param>
        /// <param name="tcpEnabled">Use TCP port.</param>
        /// <param name="reuseTcpEnabled">Listen from TCP port.</param>
        /// <param name="ignoreInconclusiveDNSResolution">Ignores inconsistent DNS response</param>
        IDnsClientBase Create(IEnumerable<string> hosts, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);

        /// <summary>
        /// <para>Create a DNS over UDP client.</para>
        /// </summary>
        /// <param name="host">Host to query.</param>
        /// <param name="timeout">Timeout (in seconds)</param>
        IDnsClientBase Create(string host, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);

        /// <summary>
        /// <para>Create a DNS over UDP client.</para>
        /// </summary>
        /// <param name="server">Host to query.</param>
        /// <param name="timeout">Timeout (in seconds)</param>
        IDnsClientBase Create(IPAddress server, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);

        /// <summary>
        /// <para>Create a DNS over UDP client.</para>
        /// </summary>
        /// <param name="servers">Hosts to query.</param>
        /// <param name="timeout">Timeout (in seconds)</param>
        IDnsClientBase Create(IEnumerable<IPAddress> servers, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);

        /// <summary>
        /// <para>Create a DNS over TLS client.</para>
        /// </summary>
        IDnsClientBase CreateOverTls(TlsUpstreamServer server, int timeout, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution);
    }
}
