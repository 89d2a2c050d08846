/*
 * Carries query settings as plain settable properties: separate local-domain managers for IPv4 and
 * IPv6, an IPv6 switch, the tray icon status, and a map from string keys to lists of local domain
 * strings.
 */
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.LocalDomains;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    public class QueryArgs
    {
        public ILocalDomainsManager LocalDomainsManagerIpv4 { get; set; }
        public ILocalDomainsManager LocalDomainsManagerIpv6 { get; set; }
        public bool Ipv6Enabled { get; set; }
        public TrayIconStatus TrayIconStatus { get; set; }
        public Dictionary<string, IEnumerable<string>> LocalDomains { get; set; }
    }
}
