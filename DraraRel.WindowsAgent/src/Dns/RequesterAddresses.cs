/*
 * Carries a requester's IPv4, IPv6 and MAC address bytes; any property left unset stays null.
 */
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public class RequesterAddresses
    {
        public IEnumerable<Byte> Ipv4Address { get; set; }
        public IEnumerable<Byte> Ipv6Address { get; set; }
        public IEnumerable<Byte> MacAddress { get; set; }
    }
}
