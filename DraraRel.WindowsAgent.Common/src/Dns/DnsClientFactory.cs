/*
 * Builds DNS clients from server addresses and transport settings and hands them back as
 * IDnsClientBase. The portless string and single-address overloads pass their input down to the
 * IEnumerable<IPAddress> overload, so they share its setup. The explicit-port overloads build
 * their own clients. Plain clients get their UDP and TCP flags in the initializer and the
 * TCP-reuse flag right after construction. The TLS client gets only the reuse flag. The logger
 * given to the constructor is passed into every client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net.Dns;
using log4net;

namespace DraraRel.WindowsAgent.Common.Dns
{
    /// <summary>
    /// Every overload parses its addresses with IPAddress.Parse, so an invalid string throws
    /// FormatException before any client is created.
    /// </summary>
    public class DnsClientFactory : IDnsClientFactory
    {
        /// <summary>
        /// Shared by every client this factory creates; it is never replaced after construction.
        /// </summary>
        private readonly ILog _logger;

        public DnsClientFactory(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The only single-host path that honours a caller-supplied port; the portless string
        /// overload goes through the IPAddress overloads instead.
        /// </summary>
        public IDnsClientBase Create(string host, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            var client = new DnsClient(IPAddress.Parse(host), timeout, port, _logger, ignoreInconclusiveDNSResolution)
            {
                IsUdpEnabled = udpEnabled,
                IsTcpEnabled = tcpEnabled
            };
            // Reuse is set on the finished client, the same way in every overload here, so a
            // change to one overload's flag handling should be mirrored in the others.
            client.IsReuseTcpEnabled = reuseTcpEnabled;

            return client;
        }

        public IDnsClientBase Create(IEnumerable<string> hosts, int port, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            // The Select is lazy, so each string is parsed only when DnsClient enumerates the
            // sequence, not when this line runs.
            var client = new DnsClient(hosts.Select(o => IPAddress.Parse(o)), timeout, port, _logger, ignoreInconclusiveDNSResolution)
            {
                IsUdpEnabled = udpEnabled,
                IsTcpEnabled = tcpEnabled
            };
            client.IsReuseTcpEnabled = reuseTcpEnabled;

            return client;
        }

        /// <summary>
        /// Overloads without a port send to 53.
        /// </summary>
        public IDnsClientBase Create(string host, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            return Create(IPAddress.Parse(host), timeout, udpEnabled, tcpEnabled, reuseTcpEnabled, ignoreInconclusiveDNSResolution);
        }

        public IDnsClientBase Create(IPAddress server, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            // Wraps the address in a one-element array so the list overload does all client setup.
            return Create(new[] { server }, timeout, udpEnabled, tcpEnabled, reuseTcpEnabled, ignoreInconclusiveDNSResolution);
        }

        public IDnsClientBase Create(IEnumerable<IPAddress> servers, int timeout, bool udpEnabled, bool tcpEnabled, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            // Port 53 is fixed for every client built from IPAddress values.
            var client = new DnsClient(servers, timeout, (int)DnsPort.Default, _logger, ignoreInconclusiveDNSResolution)
            {
                IsUdpEnabled = udpEnabled,
                IsTcpEnabled = tcpEnabled
            };
            client.IsReuseTcpEnabled = reuseTcpEnabled;

            return client;
        }

        /// <summary>
        /// Takes no UDP or TCP arguments, unlike the other overloads; the server object is passed
        /// through unchanged.
        /// </summary>
        public IDnsClientBase CreateOverTls(TlsUpstreamServer server, int timeout, bool reuseTcpEnabled, bool ignoreInconclusiveDNSResolution)
        {
            // Port 853 is fixed, and no UDP or TCP flags apply to the TLS client.
            var client = new DnsOverTlsClient(server, timeout, (int)DnsPort.Tls, _logger, ignoreInconclusiveDNSResolution);
            client.IsReuseTcpEnabled = reuseTcpEnabled;

            return client;
        }
    }
}
