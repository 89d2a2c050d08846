/*
 * Mutable holder pairing a set of host names with a single port; both stay settable after
 * construction.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.TrayIcon.Dns
{
    public class DnsSocketAddress
    {
        public DnsSocketAddress(IEnumerable<string> hosts, int port)
        {
            Hosts = hosts;
            Port = port;
        }

        public IEnumerable<string> Hosts { get; set; }
        public int Port { get; set; }
    }
}
