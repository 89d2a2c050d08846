/*
 * Serves the agent's runtime settings by reading raw strings through the inherited
 * GetConfigurationValue and turning them into ints, bools, addresses and lists, with built-in
 * defaults. Most numeric settings replace a non-positive parsed value with a constant default.
 * Server lists, certificate issuers and the download URL come from the Environments table, keyed
 * by the current Environment and IsWhiteLabel. ProtocolOrder reads the registry first, then the
 * configuration, then a fixed order. Multi-value settings pass through
 * ParseStringBasedOnDelimiters. Every property recomputes its value on each access, so a change in
 * the underlying source shows up on the next read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using DraraRel.WindowsAgent.Common;
using DraraRel.WindowsAgent.Common.Configurations;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Extensions;

namespace DraraRel.WindowsAgent.Configurations
{
    /// <summary>
    /// Concrete IConfiguration built on ConfigurationBase. The Environments, Environment,
    /// IsWhiteLabel and WindowsHKLMRegistryKey members used below are supplied by that base.
    /// </summary>
    public class Configuration : ConfigurationBase, IConfiguration
    {
        /// <summary>
        /// Public mutable static, shared by every instance and writable from anywhere in the
        /// process.
        /// </summary>
        public static bool _systemIsSleeping = false;

        /// <summary>
        /// Either separator splits a list value, so mixed input such as "a; b,c" yields the three
        /// entries "a", "b" and "c".
        /// </summary>
        private static char[] _configDelimiters = new char[] { ';', ',' };

        /// <summary>
        /// Manifest resource name, not a file path. It is read through GetFromResources when
        /// SignaturePublicKeysPath has no configured value.
        /// </summary>
        private const string DEFAULT_SIGNATURE_PUBLIC_KEY_PATH = "DraraRel.WindowsAgent.Configurations.PgpPublicKeys.pk";
        /// <summary>
        /// Fallback values for the numeric properties below. Each is returned when the configured
        /// value parses to zero or less.
        /// </summary>
        private const int DEFAULT_API_REQUEST_INTERVAL = 5;
        private const int DEFAULT_API_REQUEST_FAILURES_LIMIT = 6;
        private const int DEFAULT_PING_DNS_INTERVAL = 60;
        private const int DEFAULT_INTERFACE_CHECK_INTERVAL = 60;
        private const int DEFAULT_USER_CHECK_INTERVAL = 300;
        private const int DEFAULT_RESTORE_SETTINGS_RETRIES = 60;
        private const int DEFAULT_RESTORE_SETTINGS_RETRIES_INTERVAL = 5;
        private const int DEFAULT_SET_DNS_ON_NETWORK_HINT_RETRIES = 5;
        private const int DEFAULT_SET_DNS_ON_NETWORK_HINT_RETRIES_INTERVAL = 500;
        private const int DEFAULT_DNS_QUERY_TIMEOUT = 1980;
        private const int DEFAULT_DOWNLOAD_UPDATE_FILE_RETRIES = 3;
        private const int DEFAULT_UDP_LISTENERS_COUNT = 10;
        private const int DEFAULT_TCP_LISTENERS_COUNT = 10;
        private const int DEFAULT_SETUP_DNS_LISTENER_RETRIES = 3;
        private const int DEFAULT_SETUP_DNS_LISTENER_RETRIES_INTERVAL = 5;
        private const int DEFAULT_UPDATE_HOST_FAILURES_COUNT = 5;
        private const bool DEFAULT_RESTART_ON_UPDATE_HOST_FAILURE = true;
        private const bool DEFAULT_RENEW_ON_UPDATE_HOST_FAILURE = false;
        private const int DEFAULT_RESOLVE_DNS_SERVERS_CUMULATIVE_TIMEOUT = 1800;
        private const int DEFAULT_PING_LOCAL_RESOLVER_TIMEOUT = 250; // 250ms
        private const int DEFAULT_LOCAL_DOMAINS_SYNC_INTERVAL = 300; // 5m
        private const string DEFAULT_UPSTREAM_IP_VERSION = "ipv4";

        private const int DEFAULT_FAIL_OPEN_INTERVAL = 30; // seconds
        private const int DEFAULT_DELAY_BETWEEN_DNS_SERVER_REQUESTS = 1; // 1 second
        private const int DEFAULT_PING_IP_ADDRESS_TIMEOUT = 120; // 120 seconds
        private const int DEFAULT_PING_IP_ADDRESS_RETRIES = 1; // 1 attempt
        private const int DEFAULT_PING_DNS_FAILURES = 3; // 3 attempts
        private const int DEFAULT_RESTART_SERVICE_DELAY = 1; // 1 second
        private const int DEFAULT_SPECIAL_ADDRESS_RESOLVE_COUNT = 5;
        private const int DEFAULT_INVALID_STATE_COUNT = 2; // 2 invalid states detected

        /// <summary>
        /// Kept immutable so that the single shared default returned by ProtocolOrder cannot be
        /// changed by a caller that casts the enumerable back.
        /// </summary>
        private static readonly ImmutableArray<DnsClientType> DEFAULT_PROTOCOL_ORDER = ImmutableArray.Create(DnsClientType.DnsOverTls, DnsClientType.Tcp, DnsClientType.Udp);

        private static int UPIN = -1;
        private static bool REGCLEAN = false;

        /// <summary>
        /// Reports the version of the assembly that contains this class, not the version of the
        /// calling process.
        /// </summary>
        public System.Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public int AutoUpdateInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(AutoUpdateInterval)).TryTo<int>();
                // With no positive configured value, a randomized interval is built instead, and
                // each read produces a new one.
                if (interval <= 0)
                {
                    // Random.Next excludes its upper bound, so this draws 21600 to 86399 seconds,
                    // that is 6 hours up to just under 1 day.
                    interval = new Random().Next((int)TimeSpan.FromHours(6).TotalSeconds, (int)TimeSpan.FromDays(1).TotalSeconds);
                    // Adds one full day to the draw: a draw of 30000 becomes roughly 86400 + 30000
                    // = 116400 seconds. The result ranges from about 30 to 48 hours, and because
                    // the two DateTime.Now reads differ slightly and the cast truncates, it can
                    // come out one second lower.
                    interval = (int)(DateTime.Now.AddDays(1).Add(TimeSpan.FromSeconds(interval)) - DateTime.Now).TotalSeconds;
                }

                return interval;
            }
        }

        public int DelayBetweenApiRequests
        {
            get
            {
                var interval = base.GetConfigurationValue(nameof(DelayBetweenApiRequests)).TryTo<int>();

                // Zero, negative and non-numeric values all end up at the default. For example, a
                // configured "0" yields 5.
                return interval <= 0 ? DEFAULT_API_REQUEST_INTERVAL : interval;
            }
        }

        public int ApiRequestFailuresLimit
        {
            get
            {
                var limit = GetConfigurationValue(nameof(ApiRequestFailuresLimit)).TryTo<int>();

                return limit <= 0 ? DEFAULT_API_REQUEST_FAILURES_LIMIT : limit;
            }
        }

        public int PingDnsServersInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(PingDnsServersInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_PING_DNS_INTERVAL : interval;
            }
        }

        public int InterfaceChangeInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(InterfaceChangeInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_INTERFACE_CHECK_INTERVAL : interval;
            }
        }

        /// <summary>
        /// Ignores configuration entirely and always returns 300.
        /// </summary>
        public int UserCheckInterval
        {
            get
            {
                return DEFAULT_USER_CHECK_INTERVAL;
            }
        }

        public string PingDnsRequest
        {
            get
            {
                // Returned exactly as stored, so it can be null or empty when the key is absent.
                return GetConfigurationValue(nameof(PingDnsRequest));
            }
        }

        public int ResolveFailuresLimit
        {
            get
            {
                // Unlike the neighbouring settings this has no fallback, so a missing value yields
                // whatever TryTo produces, and zero or negative values pass through unchanged.
                return GetConfigurationValue(nameof(ResolveFailuresLimit)).TryTo<int>();
            }
        }

        /// <summary>
        /// Re-indexes the Environments table on each read. A change to Environment or IsWhiteLabel
        /// therefore switches the server set immediately.
        /// </summary>
        public IEnumerable<IPAddress> IPv4DnsServers => this.Environments[this.Environment, this.IsWhiteLabel].IPv4DnsServers;

        public IEnumerable<IPAddress> IPv6DnsServers => this.Environments[this.Environment, this.IsWhiteLabel].IPv6DnsServers;

        /// <summary>
        /// Entries are trimmed but not validated as addresses, and a missing key yields an empty
        /// sequence rather than null.
        /// </summary>
        public IEnumerable<string> ListeningAddresses => ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(ListeningAddresses)));

        public IEnumerable<string> ListeningAddressesIpv6 => ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(ListeningAddressesIpv6)));

        public IEnumerable<string> IgnoreVpnInterfacesNames => ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(IgnoreVpnInterfacesNames)));

        public IEnumerable<string> IgnoreVpnInterfacesDescriptions => ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(IgnoreVpnInterfacesDescriptions)));

        public IEnumerable<ARSoft.Tools.Net.Dns.TlsUpstreamServer> TlsDnsServers => this.Environments[this.Environment, this.IsWhiteLabel].TlsDnsServers;

        /// <summary>
        /// Loads the whole embedded resource on every access and splits it with the same delimiters
        /// as the other list settings.
        /// </summary>
        public IEnumerable<string> PgpPublicKeys => ParseStringBasedOnDelimiters(GetFromResources(SignaturePublicKeysPath));

        public int RestoreSettingsRetries
        {
            get
            {
                var retries = GetConfigurationValue(nameof(RestoreSettingsRetries)).TryTo<int>();

                return retries <= 0 ? DEFAULT_RESTORE_SETTINGS_RETRIES : retries;
            }
        }

        public int RestoreSettingsRetriesInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(RestoreSettingsRetriesInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_RESTORE_SETTINGS_RETRIES_INTERVAL : interval;
            }
        }

        public int SetDnsServersOnDhcpNetworkHintRetries
        {
            get
            {
                var retryCount = GetConfigurationValue(nameof(SetDnsServersOnDhcpNetworkHintRetries)).TryTo<int>();

                return retryCount <= 0 ? DEFAULT_SET_DNS_ON_NETWORK_HINT_RETRIES : retryCount;
            }
        }

        public int SetDnsServersOnDhcpNetworkHintRetriesInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(SetDnsServersOnDhcpNetworkHintRetriesInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_SET_DNS_ON_NETWORK_HINT_RETRIES_INTERVAL : interval;
            }
        }

        public IEnumerable<string> LocalDomains
        {
            get
            {
                return ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(LocalDomains)));
            }
        }

        public IEnumerable<string> LocalDomainsIpv6
        {
            get
            {
                return ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(LocalDomainsIpv6)));
            }
        }

        public int DnsQueryTimeout
        {
            get
            {
                var queryTimeout = GetConfigurationValue(nameof(DnsQueryTimeout)).TryTo<int>();

                return queryTimeout <= 0 ? DEFAULT_DNS_QUERY_TIMEOUT : queryTimeout;
            }
        }

        public int DownloadUpdateFileRetries
        {
            get
            {
                var retries = GetConfigurationValue(nameof(DownloadUpdateFileRetries)).TryTo<int>();

                return retries <= 0 ? DEFAULT_DOWNLOAD_UPDATE_FILE_RETRIES : retries;
            }
        }

        /// <summary>
        /// IPAddress.Parse throws when the value is missing or is not a valid address, so a bad
        /// setting surfaces as an exception to the caller.
        /// </summary>
        public IPAddress FakeIpv4Address => IPAddress.Parse(GetConfigurationValue(nameof(FakeIpv4Address)));

        public int UdpListenersCount
        {
            get
            {
                var count = GetConfigurationValue(nameof(UdpListenersCount)).TryTo<int>();

                return count <= 0 ? DEFAULT_UDP_LISTENERS_COUNT : count;
            }
        }

        public int TcpListenersCount
        {
            get
            {
                var count = GetConfigurationValue(nameof(TcpListenersCount)).TryTo<int>();

                return count <= 0 ? DEFAULT_TCP_LISTENERS_COUNT : count;
            }
        }

        public int SetupDnsListenerRetries
        {
            get
            {
                var setupListenerRetries = GetConfigurationValue(nameof(SetupDnsListenerRetries)).TryTo<int>();

                return setupListenerRetries <= 0 ? DEFAULT_SETUP_DNS_LISTENER_RETRIES : setupListenerRetries;
            }
        }

        public int SetupDnsListenerRetriesInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(SetupDnsListenerRetriesInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_SETUP_DNS_LISTENER_RETRIES_INTERVAL : interval;
            }
        }

        public string TrayIconDomainName
        {
            get
            {
                return GetConfigurationValue(nameof(TrayIconDomainName));
            }
        }

        /// <summary>
        /// Only a null value triggers the embedded default. An empty string is passed through as
        /// the resource name.
        /// </summary>
        public string SignaturePublicKeysPath => GetConfigurationValue(nameof(SignaturePublicKeysPath)) ?? DEFAULT_SIGNATURE_PUBLIC_KEY_PATH;

        public int UpdateHostFailuresCount
        {
            get
            {
                var failuresCount = GetConfigurationValue(nameof(UpdateHostFailuresCount)).TryTo<int>();

                return failuresCount <= 0 ? DEFAULT_UPDATE_HOST_FAILURES_COUNT : failuresCount;
            }
        }

        public bool RestartOnUpdateHostFailure
        {
            get
            {
                // Any exception from reading or converting the value, including a missing or
                // non-boolean setting, falls back to the default of true.
                try
                {
                    return GetConfigurationValue(nameof(RestartOnUpdateHostFailure)).To<bool>();
                }
                catch
                {
                    return DEFAULT_RESTART_ON_UPDATE_HOST_FAILURE;
                }
            }
        }

        public bool RenewOnUpdateHostFailure
        {
            get
            {
                // Same pattern as RestartOnUpdateHostFailure, but the fallback here is false.
                try
                {
                    return GetConfigurationValue(nameof(RenewOnUpdateHostFailure)).To<bool>();
                }
                catch
                {
                    return DEFAULT_RENEW_ON_UPDATE_HOST_FAILURE;
                }
            }
        }

        public int ResolveDnsServersCumulativeTimeout
        {
            get
            {
                var timeout = GetConfigurationValue(nameof(ResolveDnsServersCumulativeTimeout)).TryTo<int>();

                return timeout <= 0 ? DEFAULT_RESOLVE_DNS_SERVERS_CUMULATIVE_TIMEOUT : timeout;
            }
        }

        public int PingLocalResolverTimeout
        {
            get
            {
                var timeout = GetConfigurationValue(nameof(PingLocalResolverTimeout)).TryTo<int>();

                return timeout <= 0 ? DEFAULT_PING_LOCAL_RESOLVER_TIMEOUT : timeout;
            }
        }

        public IEnumerable<DnsClientType> ProtocolOrder
        {
            get
            {
                // The registry value takes precedence over the configuration file, so an
                // administrator's UpstreamOrder entry overrides the shipped setting.
                string registryValue = GetRegistryValue(WindowsRegistryKey.UpstreamOrder);
                if (!string.IsNullOrWhiteSpace(registryValue))
                {
                    // Tokens that are not recognised protocol names are dropped. The registry
                    // source is abandoned only when nothing valid remains, so "Udp,Foo" yields
                    // just Udp, while "Foo" moves on to the configuration value.
                    var protocols = ParseStringBasedOnDelimiters(registryValue).ToValidDnsClientTypes();
                    if (protocols.Any())
                    {
                        return protocols;
                    }
                }

                // Read under the literal key "UpstreamOrder" because the stored key name differs
                // from this property's name.
                string configValue = GetConfigurationValue("UpstreamOrder");
                if (!string.IsNullOrWhiteSpace(configValue))
                {
                    var protocols = ParseStringBasedOnDelimiters(configValue).ToValidDnsClientTypes();
                    if (protocols.Any())
                    {
                        return protocols;
                    }
                }

                // The fallback order is DNS over TLS, then TCP, then UDP.
                return DEFAULT_PROTOCOL_ORDER;
            }
        }

        public int LocalDomainsSyncInterval
        {
            get
            {
                var interval = GetConfigurationValue(nameof(LocalDomainsSyncInterval)).TryTo<int>();

                return interval <= 0 ? DEFAULT_LOCAL_DOMAINS_SYNC_INTERVAL : interval;
            }
        }

        public string LocalDomainsSyncDomainName => GetConfigurationValue(nameof(LocalDomainsSyncDomainName));

        public string UpstreamIpVersion
        {
            get
            {
                string ipVersion = GetConfigurationValue(nameof(UpstreamIpVersion));

                // Values rejected by IsValidIpVersion become "ipv4". Accepted values are
                // lowercased, so "IPv6" is returned as "ipv6" if it passes the check.
                return !ipVersion.IsValidIpVersion()
                    ? DEFAULT_UPSTREAM_IP_VERSION
                    : ipVersion.ToLower();
            }
        }

        /// <summary>
        /// Names that do not map to a known record type are filtered out by ToValidDnsRecordTypes,
        /// so an unset key yields an empty sequence.
        /// </summary>
        public IEnumerable<ARSoft.Tools.Net.Dns.RecordType> IncompatibleDnsRecordTypes => ParseStringBasedOnDelimiters(GetConfigurationValue(nameof(IncompatibleDnsRecordTypes))).ToValidDnsRecordTypes();

        public bool IgnoreInconclusiveDNSResolution
        {
            get
            {
                // No explicit default: the result is whatever TryTo<bool> gives for a missing or
                // unparsable value.
                return GetConfigurationValue(nameof(IgnoreInconclusiveDNSResolution)).TryTo<bool>();
            }
        }

        public int DelayBetweenDnsServerRequests
        {
            get
            {
                var delay = GetConfigurationValue(nameof(DelayBetweenDnsServerRequests)).TryTo<int>();

                return delay <= 0 ? DEFAULT_DELAY_BETWEEN_DNS_SERVER_REQUESTS : delay;
            }
        }

        public int PingIpAddressTimeout
        {
            get
            {
                var timeout = GetConfigurationValue(nameof(PingIpAddressTimeout)).TryTo<int>();

                return timeout <= 0 ? DEFAULT_PING_IP_ADDRESS_TIMEOUT : timeout;
            }
        }

        public int PingIpAddressRetries
        {
            get
            {
                var retries = GetConfigurationValue(nameof(PingIpAddressRetries)).TryTo<int>();

                return retries <= 0 ? DEFAULT_PING_IP_ADDRESS_RETRIES : retries;
            }
        }

        /// <summary>
        /// Joins the environment's download URL and the script path with no separator, so any slash
        /// between them must already be in one of the two parts.
        /// </summary>
        public string DiagnosticsFileUrl => $"{this.Environments[this.Environment, this.IsWhiteLabel].DownloadUrl}{DiagnosticsConfig.SCRIPT_DOWNLOAD_URL}";

        public string DiagnosticsFileName => DiagnosticsConfig.SCRIPT_FILE_NAME;

        public string DiagnosticsInfoFileName => DiagnosticsConfig.INFO_FILE_NAME;

        public string DiagnosticsTargetFileName => DiagnosticsConfig.TARGET_FILE_NAME;

        /// <summary>
        /// Not configurable. It reuses the update-download retry default of 3.
        /// </summary>
        public int DownloadDiagnosticsFileRetries => DEFAULT_DOWNLOAD_UPDATE_FILE_RETRIES;

        public IEnumerable<string> CertificateIssuer => this.Environments[this.Environment, this.IsWhiteLabel].CertificateIssuer;

        public string SharedAccessServiceName => GetConfigurationValue(nameof(SharedAccessServiceName));

        public string HostNetworkServiceName => GetConfigurationValue(nameof(HostNetworkServiceName));

        public int ServiceWaitForStatusTimeout
        {
            get
            {
                var timeout = GetConfigurationValue(nameof(ServiceWaitForStatusTimeout)).TryTo<int>();

                // Negative values are clamped to 0, but unlike the other settings a 0 is kept
                // rather than replaced with a default.
                return timeout < 0 ? 0 : timeout;
            }
        }

        public int PingDnsServersFailuresLimit
        {
            get
            {
                var limit = GetConfigurationValue(nameof(PingDnsServersFailuresLimit)).TryTo<int>();

                return limit <= 0 ? DEFAULT_PING_DNS_FAILURES : limit;
            }
        }

        public int RestartServiceDelay
        {
            get
            {
                var delay = GetConfigurationValue(nameof(RestartServiceDelay)).TryTo<int>();

                return delay <= 0 ? DEFAULT_RESTART_SERVICE_DELAY : delay;
            }
        }

        public string UnknownDnsRequest => GetConfigurationValue(nameof(UnknownDnsRequest));

        public string ErrorDnsRequest => GetConfigurationValue(nameof(ErrorDnsRequest));

        /// <summary>
        /// Passed through without a fallback, so callers receive zero or negative values unchanged.
        /// </summary>
        public int PowerEventInterval => GetConfigurationValue(nameof(PowerEventInterval)).TryTo<int>();

        public int SpecialIpAddressResolveCount
        {
            get
            {
                var count = GetConfigurationValue(nameof(SpecialIpAddressResolveCount)).TryTo<int>();

                return count <= 0 ? DEFAULT_SPECIAL_ADDRESS_RESOLVE_COUNT : count;
            }
        }

        public int InvalidStateCount
        {
            get
            {
                var count = GetConfigurationValue(nameof(InvalidStateCount)).TryTo<int>();

                return count <= 0 ? DEFAULT_INVALID_STATE_COUNT : count;
            }
        }

        /// <summary>
        /// The property name is used as the lookup key via nameof, so renaming the property also
        /// changes which configuration key is read.
        /// </summary>
        public bool allow_diagnostics_sharing => GetConfigurationValue(nameof(allow_diagnostics_sharing)).TryTo<bool>();

        public bool allow_remote_diagnostics => GetConfigurationValue(nameof(allow_remote_diagnostics)).TryTo<bool>();

        /// <summary>
        /// Looks in the assembly that defines this type. If the resource name is not found,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws.
        /// </summary>
        private string GetFromResources(string resourceName)
        {
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads from the HKLM key supplied by the base class and converts an empty value to null,
        /// so callers only need one emptiness check.
        /// </summary>
        private string GetRegistryValue(string keyName)
        {
            var registry = new WindowsRegistryBase { DefaultWindowsRegistryKey = this.WindowsHKLMRegistryKey };
            string value = registry.GetKeyValue(keyName, false);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// A null or empty input yields a new empty list rather than null.
        /// </summary>
        private static List<string> ParseStringBasedOnDelimiters(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<string>();
            }

            // Empty segments are removed before trimming, so whitespace-only segments survive as
            // empty strings. For example, "a, ,b" gives "a", "" and "b".
            return input.Split(_configDelimiters, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).ToList();
        }
    }
}
