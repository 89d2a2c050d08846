using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using System;
using System.Collections.Generic;
using System.Net;

namespace DraraRel.WindowsAgent.Configurations
{
    public interface IConfiguration
    {
        string Environment { get; }
        Version Version { get; }
        string ApiUrl { get; }
        string ServiceName { get; }
        string WindowsHKLMRegistryKey { get; }
        bool IsWhiteLabel { get; }
        
        // how often should we check for updates?
        int AutoUpdateInterval { get; }

        // how much time should we wait before retrying to send a api report
        int DelayBetweenApiRequests { get; }
        
        // how many times at most should we attempt to send a api report before giving up
        int ApiRequestFailuresLimit { get; }

        int PingDnsServersInterval { get; }

        int InterfaceChangeInterval { get; }

        int UserCheckInterval { get; }

        /// <summary>
        /// Domain name queried to test upstream reachability.
        /// </summary>
        string PingDnsRequest { get; }

        /// <summary>
        /// Consecutive resolve failures tolerated before acting.
        /// </summary>
        int ResolveFailuresLimit { get; }

        // default dns servers
        IEnumerable<IPAddress> IPv4DnsServers { get; }
        IEnumerable<IPAddress> IPv6DnsServers { get; }

        // specifies at which ports this service should listen to
        IEnumerable<string> ListeningAddresses { get; }

        // specifies at which ipv6 ports this service should listen to
        IEnumerable<string> ListeningAddressesIpv6 { get; }

        // defines which interfaces should be ignored from vpn detection process
        IEnumerable<string> IgnoreVpnInterfacesNames { get; }

        // defines which dns servers are associated with vpn network interfaces
        IEnumerable<string> IgnoreVpnInterfacesDescriptions { get; }
        
        // default dns servers to be resolved over tls
        IEnumerable<TlsUpstreamServer> TlsDnsServers { get; }

        // default public keys by DraraRel
        IEnumerable<string> PgpPublicKeys { get; }
        
        // defines how many times the agent should attempt to restore original settings
        // upon service start/stop
        int RestoreSettingsRetries { get; }

        // defines how long to wait between restore retries
        int RestoreSettingsRetriesInterval { get; }
        
        // defines how many times the agent should attempt to set servers upon service start
        int SetDnsServersOnDhcpNetworkHintRetries { get; }

        // defines how long to wait between DnsServers setting retries
        int SetDnsServersOnDhcpNetworkHintRetriesInterval { get; }
        
        // default list of local domains
        IEnumerable<string> LocalDomains { get; }
        
        // default list of local domains used if machine is using ipv6-dominant network stack
        IEnumerable<string> LocalDomainsIpv6 { get; }
        
        // specifies maximum time for resolver query response to arrive in milliseconds
        int DnsQueryTimeout { get; }
        
        // defines how many times the agent should attempt to download an update file
        int DownloadUpdateFileRetries { get; }

        // we need a valid ip in order to configure our network adapters and receive internet protocol traffic
        // this address was chosen because it is already renamed to RFC 3330, it should never be used in internal or external networks
        // https://www.arin.net/reference/research/statistics/address_filters/
        // https://www.arin.net/vault/knowledge/asn31.txt
        IPAddress FakeIpv4Address { get; }

        // defines how many udp socket listeners must be created
        int UdpListenersCount { get; }

        // defines how many tcp socket listener must be created
        int TcpListenersCount { get; }
        
        // defines how many times the agent should attempt to setup the dns listeners upon service start
        int SetupDnsListenerRetries { get; }

        // defines how long to wait between DnsListener setting retries
        int SetupDnsListenerRetriesInterval { get; }

        // defines the default domain name resolved by the tray icon
        string TrayIconDomainName { get; }

        // defines the file path used to check signature files
        string SignaturePublicKeysPath { get; }

        // defines how many UpdateHost failures are allowed to happen without interruption
        int UpdateHostFailuresCount { get; }

        // defines whether we should restart the service after reaching enough UpdateHost failures
        bool RestartOnUpdateHostFailure { get; }
        
        // defines whether we should renew the DNS servers after reaching enough UpdateHost failures
        bool RenewOnUpdateHostFailure { get; }

        // defines how many seconds to wait for DNS servers
        int ResolveDnsServersCumulativeTimeout { get; }

        // defines how long to wait for a valid response from the local dns client
        // this value should be greater than DnsQueryTimeout
        int PingLocalResolverTimeout { get; }

        /// <summary>
        /// Interval between local domain syncs.
        /// </summary>
        int LocalDomainsSyncInterval { get; }

        string LocalDomainsSyncDomainName { get; }

        /// <summary>
        /// Expected to be "ipv4", "ipv6" or "ipv6-ipv4"; the configuration lookups match lower case
        /// only.
        /// </summary>
        string UpstreamIpVersion { get; }

        /// <summary>
        /// Record types that are not forwarded as usual.
        /// </summary>
        IEnumerable<RecordType> IncompatibleDnsRecordTypes { get; }

        bool IgnoreInconclusiveDNSResolution { get; }
        
        // defines the interval time between requests (in milliseconds) on DnsServersReachabilityChecker 
        int DelayBetweenDnsServerRequests { get; }

        // timeout (in milliseconds) to wait before we consider perform a tls/dns request failure
        int PingIpAddressTimeout { get; }

        // how many times to retry a ping request before marking as failure
        int PingIpAddressRetries { get; }

        // defines the file url used to download the diagnostics pkg
        string DiagnosticsFileUrl { get; }

        // filename to store the diagnostics pkg
        string DiagnosticsFileName { get; }

        // filename to store retrieved info during diagnostics pkg execution
        string DiagnosticsInfoFileName { get; }
        
        // filename to store retrieved info for the remote diagnostics report
        string DiagnosticsTargetFileName { get; }

        // defines how many times the agent should attempt to download diagnostics pkg
        int DownloadDiagnosticsFileRetries { get; }

        /// <summary>
        /// Order in which DNS client protocols are tried.
        /// </summary>
        IEnumerable<DnsClientType> ProtocolOrder { get; }

        // provides list of certificate issuers used for SEC signature check on Shared
        IEnumerable<string> CertificateIssuer { get; }

        // defines the microsoft windows service name for Shared Access
        string SharedAccessServiceName { get; }

        // defines the microsoft windows service name for Host Network
        string HostNetworkServiceName { get; }

        // how long should we wait till service status changes
        int ServiceWaitForStatusTimeout { get; }
        
        // defines how many ping dns server failures are allowed to happen without interruption
        int PingDnsServersFailuresLimit { get; }

        // how much time should we give for the previous service to stop before starting again
        int RestartServiceDelay { get; }

        // only used in CheckCoherentInterfaceNamesIfNeeded() and it's used to query unknown interfaces from paths
        string UnknownDnsRequest { get; }

        // only used in CheckCoherentInterfaceNamesIfNeeded() and it's used to query error interfaces from paths
        string ErrorDnsRequest { get; }

        // defines the retry interval (in milliseconds) for power related events
        int PowerEventInterval { get; }

        /// <summary>
        /// How many times special IP addresses are resolved.
        /// </summary>
        int SpecialIpAddressResolveCount { get; }
        
        /// <summary>
        /// How many times an invalid state is tolerated.
        /// </summary>
        int InvalidStateCount { get; }

        /// <summary>
        /// Snake-case names differ from the rest; keep them as they are if configuration binds by
        /// name.
        /// </summary>
        bool allow_diagnostics_sharing { get; }

        bool allow_remote_diagnostics { get; }
    }
}
