/*
 * Reports whether a DNS settings restore succeeded, the interface protocol as text, and the
 * original DNS servers.
 */
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public class RestoreSettingsResult
    {
        public Boolean Success { get; set; }
        public String InterfaceProtocol { get; set; }
        public IEnumerable<String> OriginalDnsServers { get; set; }
    }
}
