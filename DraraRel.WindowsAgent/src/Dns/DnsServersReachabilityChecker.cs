/*
 * Periodically tests configured DNS servers over DNS over TLS, UDP and TCP, records which protocol
 * works in LocalHostManager.HostInfo, and raises DnsServersReachabilityFailed after repeated
 * rounds where no server replied. Start builds the timer and the per-protocol client lists. Each
 * tick runs CheckDnsServersReachability, which takes a non-blocking lock and stops the timer. It
 * probes the current protocol first, then the others in configured order, and falls back to Local
 * if none replies. It then updates the failure count and restarts the timer unless the round was
 * cancelled. Stop takes the same lock to clear the clients.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Windows;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsServersReachabilityChecker : IDnsServersReachabilityChecker, IThreadCancelable, IDisposable
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IEdns0OptionsProvider _eDns0OptionsProvider;
        private readonly IIpVersionDetector _ipVersionDetector;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDnsResolutionStrategy;
        private System.Timers.Timer _dnsServersReachabilityCheckTimer;
        private bool _disposed;
        /// <summary>
        /// Consecutive checks in which no client of any protocol was marked Reachable; reset to 0
        /// by a successful round, by raising the event, or by ResetFailCounts.
        /// </summary>
        private int _reachabilityFailuresCount;

        public event DnsServersReachabilityFailedEventHandler DnsServersReachabilityFailed;

        /// <summary>
        /// Shared by CheckDnsServersReachability (TryEnter) and Stop (lock), so clearing clients
        /// never interleaves with a running check.
        /// </summary>
        private readonly object _dnsServersReachabilityEventLocker = new object();

        public DnsServersReachabilityChecker(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IDnsClientFactory dnsClientFactory, IEdns0OptionsProvider eDns0OptionsProvider, 
            IIpVersionDetector ipVersionDetector, IInconclusiveDNSResolutionStrategy inconclusiveDnsResolutionStrategy)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _eDns0OptionsProvider = eDns0OptionsProvider;
            _ipVersionDetector = ipVersionDetector;
            _inconclusiveDnsResolutionStrategy = inconclusiveDnsResolutionStrategy;

            _reachabilityFailuresCount = 0;
        }

        public IWindowsAgent WindowsAgent { get; set; }
        public ILocalHostManager LocalHostManager { get; set; }
        /// <summary>
        /// Wrapper Reachable flags are written by each probe and persist between rounds, so
        /// protocols skipped in a round keep their last result.
        /// </summary>
        public ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; private set; }
        public CancellationTokenSource ThreadCancelToken { get; set; }

        private void InitializeDnsServerReachabilityTimer()
        {
            // The configured interval is multiplied by 1000 because the timer takes milliseconds,
            // e.g. 30 becomes 30000.
            _dnsServersReachabilityCheckTimer = new System.Timers.Timer(_configuration.PingDnsServersInterval * 1000);
            _dnsServersReachabilityCheckTimer.Elapsed += DnsServersReachabilityCheckHandler;
        }

        public void InitializeClients()
        {
            // The detected version selects which configured server lists are read for every
            // protocol below.
            var ipVersion = _ipVersionDetector.DetectedIpVersion;
            _logger.Debug($"Initializing DNS servers clients for {ipVersion} ...");

            Clients = new ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>>
            {
                [DnsClientType.DnsOverTls] = GetTcpTlsClients(ipVersion).ToList(),
                [DnsClientType.Udp] = GetUdpClients(ipVersion).ToList(),
                [DnsClientType.Tcp] = GetTcpClients(ipVersion).ToList()
            };

            _logger.Debug($"DNS servers clients for ipv6 & ipv4 initialized:");
            _logger.Debug($"  - DNS Over TLS: [{string.Join(", ", Clients[DnsClientType.DnsOverTls].Select(o => o.Server))}]");
            _logger.Debug($"  - DNS Over UDP: [{string.Join(", ", Clients[DnsClientType.Udp].Select(o => o.Server))}]");
            _logger.Debug($"  - DNS Over TCP: [{string.Join(", ", Clients[DnsClientType.Tcp].Select(o => o.Server))}]");
        }

        private IEnumerable<DnsClientWrapper> GetTcpTlsClients(string ipVersion)
        {
            // Each server gets an equal share of DnsQueryTimeout, e.g. 6000 across 3 servers gives
            // 2000 each, so probing them one after another stays near the total.
            var tlsDnsServers = _configuration.TlsDnsServers(ipVersion);
            if (!tlsDnsServers.IsNotEmpty())
                return System.Linq.Enumerable.Empty<DnsClientWrapper>();

            // Ignore is read once per client here, so a later registry change only applies after
            // InitializeClients runs again.
            return tlsDnsServers.Select(o => new DnsClientWrapper(
                _dnsClientFactory.CreateOverTls(o, _configuration.DnsQueryTimeout / tlsDnsServers.Count(), false, 
                    _inconclusiveDnsResolutionStrategy.Ignore),
                o.IPAddress.ToString()));
        }

        private IEnumerable<DnsClientWrapper> GetUdpClients(string ipVersion)
        {
            // Returns early, before the division by the server count.
            var normalDnsServers = _configuration.DnsServers(ipVersion);
            if (!normalDnsServers.IsNotEmpty())
                return System.Linq.Enumerable.Empty<DnsClientWrapper>();

            // Uses the same server list as GetTcpClients; the two differ only in the first two
            // boolean flags passed to Create.
            return normalDnsServers.Select(o => new DnsClientWrapper(
                _dnsClientFactory.Create(o, _configuration.DnsQueryTimeout / normalDnsServers.Count(), true, false, false, 
                    _inconclusiveDnsResolutionStrategy.Ignore), o.ToString()));
        }

        private IEnumerable<DnsClientWrapper> GetTcpClients(string ipVersion)
        {
            var normalDnsServers = _configuration.DnsServers(ipVersion);
            if (!normalDnsServers.IsNotEmpty())
                return System.Linq.Enumerable.Empty<DnsClientWrapper>();

            return normalDnsServers.Select(o => new DnsClientWrapper(
                _dnsClientFactory.Create(o, _configuration.DnsQueryTimeout / normalDnsServers.Count(), false, true, false, 
                    _inconclusiveDnsResolutionStrategy.Ignore), o.ToString()));
        }

        private void DnsServersReachabilityCheckHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckDnsServersReachability();
        }

        /// <summary>
        /// Returns false only when another check already holds the lock; a cancelled or disposed
        /// round, or any round that took the lock, returns true. With checkCancellation false,
        /// ThreadCancelToken is never read.
        /// </summary>
        public bool CheckDnsServersReachability(bool checkCancellation = true)
        {
            var lockAcquired = false;
            var cancellableException = false;
            
            try
            {
                _logger.Debug($"Acquiring reachability test event lock ...");
                // Non-blocking, so overlapping timer ticks or manual calls skip instead of
                // queueing behind a slow round.
                lockAcquired = Monitor.TryEnter(_dnsServersReachabilityEventLocker);

                if (lockAcquired)
                {
                    // Paused for the whole round so no further ticks fire during long probes;
                    // restarted after the catch.
                    _dnsServersReachabilityCheckTimer?.Stop();
                    _logger.Debug($"Reachability test lock acquired");
                    
                    // The thrown OperationCanceledException is caught below as cancellable, which
                    // keeps the timer stopped.
                    if (checkCancellation) ThreadCancelToken.Token.ThrowIfCancellationRequested();

                    CheckDnsServersReachabilityPerClient(checkCancellation);
                    HandleDnsServersReachabilityFailure();
                }
                else _logger.Debug($"Unable to acquire reachability test lock, another event acquired it first, ignoring");
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on DNS servers reachability", e);
                // These exception types mean shutdown is under way, so the timer is left stopped;
                // any other exception still lets it restart.
                cancellableException = e is OperationCanceledException || 
                                       e is ObjectDisposedException || 
                                       e is TaskCanceledException;
            }
            
            // Exit is attempted only by the thread that entered, since Monitor.Exit without
            // ownership throws.
            if (lockAcquired)
            {
                _logger.Debug($"Releasing reachability test lock ...");
                try
                {
                    if (!cancellableException) _dnsServersReachabilityCheckTimer?.Start();
                    Monitor.Exit(_dnsServersReachabilityEventLocker);
                    _logger.Debug($"Reachability test lock released");
                }
                catch (Exception e)
                {
                    _logger.Debug("Unable to release reachability test lock", e);
                }
            }

            return cancellableException | lockAcquired;
        }

        /// <summary>
        /// With checkReachability false the count is not updated, only compared with the limit.
        /// Example with limit 3: three rounds in a row with no Reachable client raise the event
        /// once and reset the count; a single success in between resets it too.
        /// </summary>
        private void HandleDnsServersReachabilityFailure(bool checkReachability = true)
        {
            if (checkReachability)
            {
                // Reads flags across all protocols, including stale ones from protocols not probed
                // this round.
                var failure = !Clients.SelectMany(o => o.Value).Any(o => o.Reachable);
                _reachabilityFailuresCount = failure ? _reachabilityFailuresCount + 1 : 0;
            }

            if (_reachabilityFailuresCount > 0)
                _logger.Debug(
                    $"DNS servers reachability failed (failure {_reachabilityFailuresCount} of {_configuration.PingDnsServersFailuresLimit})");

            if (_reachabilityFailuresCount >= _configuration.PingDnsServersFailuresLimit)
            {
                // Without subscribers the count is not reset, so it keeps growing and the message
                // is logged on every later failed round.
                if (DnsServersReachabilityFailed != null)
                {
                    _reachabilityFailuresCount = 0;
                    DnsServersReachabilityFailed?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _logger.Debug("Ping DNS servers FailureHandler is null - unable to handle failure)");
                }
            }
        }

        /// <summary>
        /// A working current protocol ends the round at once. Otherwise each other protocol is
        /// tried in ProtocolOrder until one replies, and only if none does is the type set to
        /// Local.
        /// </summary>
        private void CheckDnsServersReachabilityPerClient(bool checkCancellation)
        {
            var question = DomainName.Parse(_configuration.PingDnsRequest);

            var eDns0Info = new Edns0Info
            {
                HostInfo = LocalHostManager.HostInfo,
                LocalIpAddresses = LocalHostManager.LocalIpAddresses,
                BackupData = LocalHostManager.BackupData
            };

            // Options are built once with the Udp type and reused for every protocol tried in this
            // round.
            var options = _eDns0OptionsProvider.GetEdns0Options(
                DnsClientType.Udp, eDns0Info, true);
            var currentClientType = (DnsClientType)LocalHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType];

            if (currentClientType != DnsClientType.Local)
            {
                // Passing the current type as both arguments means a success here never rewrites
                // HostInfo.
                if (CheckDnsServerAvailability(currentClientType, currentClientType, question, options, checkCancellation))
                {
                    _logger.Debug($"{currentClientType.ToFriendlyString()} servers replied successfully, no change needed");
                    return;
                }
            }

            var protocolOrder = _configuration.ProtocolOrder;
            _logger.Debug($"Using protocols order: {string.Join(", ", protocolOrder.Select(o => o.ToFriendlyString()))}");
            var pingedProtocols = protocolOrder.Where(item => item != currentClientType);

            foreach (var clientType in pingedProtocols)
            {
                _logger.Debug($"Trying {clientType.ToFriendlyString()} servers ...");
                // The first protocol that replies is stored as the new current type inside
                // CheckDnsServerByClients, and the loop stops.
                if (CheckDnsServerAvailability(currentClientType, clientType, question, options, checkCancellation)) return;
            }

            if (currentClientType != DnsClientType.Local)
            {
                _logger.Debug("No DNS servers replied successfully, falling back to local DNS servers");
                SetClientTypeToLocal();
            }
        }

        private bool CheckDnsServerAvailability(DnsClientType currentType, DnsClientType targetType, DomainName question, DnsQueryOptions options, bool checkCancellation)
        {
            // On cancellation the type is set to Local and true is returned, so callers stop
            // trying further protocols as if one had replied.
            if (ShouldCancelOperation(checkCancellation))
            {
                SetClientTypeToLocal();
                return true;
            }

            var portText = GetPortForClientType(targetType);
            
            try
            {
                // Any exception, such as an AggregateException from the parallel probes, counts as
                // unreachable; flags already set by completed probes stay as they are.
                return CheckDnsServerByClients(currentType, targetType, question, options, portText);
            }
            catch (Exception e)
            {
                _logger.Debug($"Error while querying DNS servers using {targetType.ToFriendlyString()} protocol on port {portText}", e);
                return false;
            }
        }

        private string GetPortForClientType(DnsClientType clientType)
        {
            return clientType == DnsClientType.DnsOverTls ? ((int)DnsPort.Tls).ToString() : ((int)DnsPort.Default).ToString();
        }

        private bool ShouldCancelOperation(bool checkCancellation)
        {
            return checkCancellation && ThreadCancelToken.IsCancellationRequested;
        }

        private void SetClientTypeToLocal()
        {
            LocalHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            _logger.Info($"Proxy DNS client set to use fallback DNS servers");
        }

        private bool CheckDnsServerByClients(
            DnsClientType currentType,
            DnsClientType targetType,
            DomainName question, DnsQueryOptions options,
            string portText)
        {
            _logger.Debug($"Check DNS server reachability using {targetType.ToFriendlyString()} protocol on port {portText} ...");

            // A type with no entry, such as after Stop clears the dictionary, logs an error and
            // counts as unreachable.
            if (Clients.TryGetValue(targetType, out List<DnsClientWrapper> clients))
            {
                // Blocks until every client's probe has finished; each probe runs on its own
                // thread and is awaited synchronously.
                Parallel.ForEach(clients, client =>
                    CheckDnsServerReachabilityPerProtocol(client, targetType, question, options, portText).Wait());

                // One replying server is enough for the whole protocol to count as reachable.
                var isReachable = clients.Any(o => o.Reachable);
                if (isReachable)
                {
                    if (currentType != targetType)
                    {
                        LocalHostManager.HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = targetType;
                        _logger.Info($"Proxy DNS client set to use {targetType.ToFriendlyString()} protocol on port {portText}");

                    }
                    else
                    {
                        _logger.Debug($"{targetType.ToFriendlyString()} servers replied successfully, it is the same as current, no change needed");
                    }
                }
                else _logger.Info($"Failed to query any DNS servers using {targetType.ToFriendlyString()} protocol on port {portText}");
                
                return isReachable;
            }
            
            _logger.Error($"No clients present for {targetType.ToFriendlyString()} protocol on port {portText}");
            return false;
        }

        private async Task CheckDnsServerReachabilityPerProtocol(
            DnsClientWrapper client,
            DnsClientType clientType, 
            DomainName question, DnsQueryOptions options,
            string portText)
        {
            _logger.Debug($"Checking Reachability {client.Server} server using {clientType.ToFriendlyString()} protocol on port {portText} ...");

            // The number of UnknownOption entries sent is the count the reply must echo back.
            var edns0OptionsCount = options.EDnsOptions.Options.Count(o => o is UnknownOption);
            DnsMessage answer = null;

            // Any other client type leaves answer null, so the client is marked unreachable.
            if (clientType == DnsClientType.Udp ||
                clientType == DnsClientType.Tcp ||
                clientType == DnsClientType.DnsOverTls)
            {
                answer = await client.Client.ResolveAsync(question, RecordType.Txt, options: options);
            }

            client.Reachable = IsValidResponse(answer, edns0OptionsCount);
            if (client.Reachable) _logger.Debug($"{client.Server} server replied successfully using {clientType.ToFriendlyString()} protocol on port {portText}");
            else _logger.Info($"Failed to query {client.Server} DNS server using {clientType.ToFriendlyString()} protocol on port {portText}");
        }

        /// <summary>
        /// All three conditions must hold. Example: with 2 UnknownOption entries sent, the reply
        /// needs at least 3 answer records, EDNS enabled, exactly 2 UnknownOption entries, and a
        /// TXT record starting with "client_id" and ending with LocalHostManager.ClientId. With 0
        /// sent, the reply must still carry some other EDNS option.
        /// </summary>
        private bool IsValidResponse(DnsMessage answer, int expectedEdns0OptionsCount)
        {
            if (answer == null || answer.AnswerRecords.IsEmpty())
                return false;

            var hasEnoughAnswerRecords = answer.AnswerRecords.Count >= expectedEdns0OptionsCount + 1 && answer.IsEDnsEnabled;
            var allExpectedOptionsAreTheSame =
                answer.EDnsOptions != null &&
                answer.EDnsOptions.Options != null &&
                !answer.EDnsOptions.Options.IsEmpty() &&
                answer.EDnsOptions.Options.Count(o => o is UnknownOption) == expectedEdns0OptionsCount;
            var hasClientId = answer.AnswerRecords.Any(record =>
                record is TxtRecord txt &&
                txt.TextData.StartsWith("client_id") &&
                txt.TextData.EndsWith(LocalHostManager.ClientId));

            return hasEnoughAnswerRecords && allExpectedOptionsAreTheSame && hasClientId;
        }

        /// <summary>
        /// The first check runs only after one full interval, since the timer does not fire on
        /// start.
        /// </summary>
        public void Start()
        {
            InitializeDnsServerReachabilityTimer();
            InitializeClients();

            _dnsServersReachabilityCheckTimer?.Start();
        }

        /// <summary>
        /// Waits for a running check to end, so that it neither sees the cleared clients nor
        /// restarts the timer afterwards.
        /// </summary>
        public void Stop()
        {
            lock (_dnsServersReachabilityEventLocker)
            {
                // Until InitializeClients runs again, later checks find no clients and count every
                // round as failed.
                Clients.Clear();
                _dnsServersReachabilityCheckTimer?.Stop();
            }
        }

        public async Task<IPHostEntry> ResolveHost(string host)
        {
            // Uses the operating system resolver, not the configured clients.
            return await System.Net.Dns.GetHostEntryAsync(host);
        }

        public void ResetFailCounts()
        {
            _logger.Debug("Resetting DNSServerPinger fail counts ...");
            Interlocked.Exchange(ref _reachabilityFailuresCount, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the timer is released; setting it to null turns later Stop and Start calls on it
        /// into no-ops, including the restart after a check, and _disposed makes repeat calls
        /// return early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            
            if (disposing)
            {
                _dnsServersReachabilityCheckTimer?.Stop();
                _dnsServersReachabilityCheckTimer?.Dispose();
                _dnsServersReachabilityCheckTimer = null;
            }
            
            _disposed = true;
        }
    }
}
