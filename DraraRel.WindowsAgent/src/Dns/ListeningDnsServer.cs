/*
 * Pairs a DNS server with the protocol and address it serves, giving each instance a new unique
 * identifier and a flag for whether its listeners run.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using System;

namespace DraraRel.WindowsAgent.Dns
{
    public class ListeningDnsServer
    {
        public ListeningDnsServer(InterfaceProtocolType protocol, System.Net.IPAddress address, DnsServer server)
        {
            Protocol = protocol;
            Address = address;
            Server = server;
            ServerId = Guid.NewGuid();
            // Starts false; callers use the setter to record when listeners start or stop.
            ListenersRunning = false;
        }

        public InterfaceProtocolType Protocol { get; }
        public System.Net.IPAddress Address { get; }
        public DnsServer Server { get; }
        public Guid ServerId { get; }
        public bool ListenersRunning { get; set; }
    }
}
