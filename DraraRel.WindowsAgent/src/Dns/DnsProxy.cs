/*
 * Runs the agent's local DNS listeners and drives the lifecycle of the helpers that answer and
 * watch queries. The constructor links the helpers to one another and subscribes to the checker's
 * and synchronizer's events. Start, under a lock, creates a cancellation token shared with the
 * helpers, detects the upstream IP version, binds the IPv4 listener and then an optional IPv6 one,
 * and records their addresses in the registry; it then starts the host manager, the checker and
 * the synchronizer in that order. Each received query goes to the query processor. Stop undoes
 * Start under the same lock, and Dispose stops the proxy and then releases the helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Dns.LocalDomains;
using DraraRel.WindowsAgent.Dns.Queries;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.IpVersions;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    /// <summary>
    /// The local DNS server the adapters point at. It listens on the configured listening address
    /// (IPv4, and IPv6 when one is configured and can be bound), hands every query to the
    /// IQueryProcessor, and starts and stops the parts that keep the answers right: the local host
    /// manager (adapters, host info, local clients), the reachability checker (which transport the
    /// upstream is reached over) and the local domains synchronizer (heartbeat).
    /// </summary>
    public class DnsProxy : IDnsProxy
    {
        private const int DnsPort = 53;

        /// <summary>
        /// Serializes Start and Stop, so a start and a stop on different threads cannot interleave
        /// and leave the listeners half set up; the _stopped check inside each lock turns a
        /// repeated call into a no-op.
        /// </summary>
        private readonly object _startStopLocker = new object();
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly ILocalHostManager _localHostManager;
        private readonly IQueryProcessor _queryProcessor;
        private readonly IDnsServersReachabilityChecker _reachabilityChecker;
        private readonly IIpVersionDetector _ipVersionDetector;
        private readonly ILocalDomainsSynchronizer _localDomainsSynchronizer;
        private readonly IRemoteDiagnosticsRunner _remoteDiagnosticsRunner;
        private readonly INetworkAdapterProvider _networkAdapterProvider;

        /// <summary>
        /// Filled through the WindowsAgent property and may be null, which is why the handlers
        /// below test it before use.
        /// </summary>
        private IWindowsAgent _windowsAgent;
        /// <summary>
        /// A new source is made on every Start and given to the checker and host manager; Stop
        /// cancels it. A cancelled source cannot be reset, so the next Start replaces it.
        /// </summary>
        private CancellationTokenSource _threadCancelToken;
        private volatile bool _pauseNetworkChangeEventHandler;
        /// <summary>
        /// volatile because pool-thread handlers read it without taking the lock. A new proxy
        /// counts as stopped, so the first Start goes through.
        /// </summary>
        private volatile bool _stopped;
        private bool _disposed;

        public DnsProxy(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            ILocalHostManager localHostManager, IQueryProcessor queryProcessor,
            IDnsServersReachabilityChecker reachabilityChecker, IIpVersionDetector ipVersionDetector,
            ILocalDomainsSynchronizer localDomainsSynchronizer, IRemoteDiagnosticsRunner remoteDiagnosticsRunner,
            INetworkAdapterProvider networkAdapterProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _localHostManager = localHostManager;
            _queryProcessor = queryProcessor;
            _reachabilityChecker = reachabilityChecker;
            _ipVersionDetector = ipVersionDetector;
            _localDomainsSynchronizer = localDomainsSynchronizer;
            _remoteDiagnosticsRunner = remoteDiagnosticsRunner;
            _networkAdapterProvider = networkAdapterProvider;
            _stopped = true;

            // Back-references are set here, after construction, so no constructor takes the proxy.
            _localHostManager.DnsProxy = this;
            _queryProcessor.DnsProxy = this;
            _reachabilityChecker.LocalHostManager = _localHostManager;

            // Subscribed once here rather than in Start, so the handlers survive Stop and Start
            // cycles; only Dispose removes them.
            _reachabilityChecker.DnsServersReachabilityFailed += OnDnsServersReachabilityFailed;
            _localDomainsSynchronizer.ConfigurationChanged += OnConfigurationChanged;
            _localDomainsSynchronizer.RemoteDiagnosticsRequested += OnRemoteDiagnosticsRequested;
        }

        /// <summary>
        /// The setter passes the agent on to the host manager and checker, so all three share it;
        /// setting it on a helper directly would leave the proxy's copy stale.
        /// </summary>
        public IWindowsAgent WindowsAgent
        {
            get => _windowsAgent;
            set
            {
                _windowsAgent = value;
                _localHostManager.WindowsAgent = value;
                _reachabilityChecker.WindowsAgent = value;
            }
        }

        /// <summary>
        /// Write-only: the time is stored in the host info dictionary under its EDNS0 option type,
        /// and it is dropped while the host manager has no host info.
        /// </summary>
        public DateTime LastApiSync
        {
            set
            {
                var hostInfo = _localHostManager.HostInfo;
                if (hostInfo != null)
                {
                    hostInfo[EDns0LocalOptionType.LastApiSync] = value;
                }
            }
        }

        public ListeningDnsServer ListeningDnsServerIpv4 { get; private set; }
        public ListeningDnsServer ListeningDnsServerIpv6 { get; private set; }
        public bool Ipv6Enabled { get; private set; }
        public bool Stopped => _stopped;

        public bool PauseNetworkChangeEventHandler
        {
            set => _pauseNetworkChangeEventHandler = value;
        }

        public string UpstreamIpVersion => _ipVersionDetector.DetectedIpVersion;
        public ILocalHostManager LocalHostManager => _localHostManager;
        public ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> DnsServerPingerClients => _reachabilityChecker.Clients;

        /// <summary>
        /// validateClient marks the agent as not validated, so the local host manager validates it
        /// again (and takes the dashboard local domains from the reply) as it starts. A failure to
        /// listen on IPv4 throws; IPv6 is optional.
        /// </summary>
        public void Start(bool validateClient = false)
        {
            lock (_startStopLocker)
            {
                if (!_stopped)
                {
                    _logger.Debug("DNS proxy already running");
                    return;
                }

                _logger.Info("Starting DNS proxy ...");

                _threadCancelToken = new CancellationTokenSource();
                _reachabilityChecker.ThreadCancelToken = _threadCancelToken;
                _localHostManager.ThreadCancelToken = _threadCancelToken;

                // Detected before anything else starts, so the listeners and helpers set up below
                // see the current version.
                _ipVersionDetector.Detect();
                _logger.Info($"Upstream IP version: {UpstreamIpVersion}");

                // The previous listener is handed on so its address can be taken into account on a
                // restart. If binding fails on every retry, this throws: _stopped stays true and
                // nothing after this line runs, so the caller has to call Stop with isRestore to
                // clean up.
                ListeningDnsServerIpv4 = SetupListener(InterfaceProtocolType.Ipv4, ListeningDnsServerIpv4);
                // Cleared only once IPv4 is bound. From here on, a failure later in Start leaves
                // _stopped false, so a plain Stop will tear down what was started.
                _stopped = false;
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, ListeningDnsServerIpv4.Address.ToString());

                ListeningDnsServerIpv6 = TrySetupIpv6Listener();
                Ipv6Enabled = ListeningDnsServerIpv6 != null;
                if (Ipv6Enabled)
                {
                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.AddressIpv6, ListeningDnsServerIpv6.Address.ToString());
                }

                if (validateClient && WindowsAgent != null)
                {
                    WindowsAgent.Validated = false;
                }

                // The host manager starts before the checker, and one full forced check runs
                // before the synchronizer starts and before network changes are watched.
                _localHostManager.Start();

                _reachabilityChecker.Start();
                PingDnsServersForced();

                _localDomainsSynchronizer.Start();

                // Subscribed last, so address changes are not handled while parts are still
                // starting. NetworkChange is static, so the subscription keeps this proxy
                // referenced until Stop removes it.
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

                _logger.Info("DNS proxy started");
            }
        }

        public void Stop(bool isRestore)
        {
            Stop(null, isRestore);
        }

        /// <summary>
        /// Stops the checker, the synchronizer, the listeners and the local host manager, and puts
        /// the adapters' original DNS servers back. A stopped proxy is left alone unless isRestore,
        /// which cleans up and restores anyway (after a failed start). The status, when given, is
        /// written to the registry "Address".
        /// </summary>
        public void Stop(string registryAddressStatus, bool isRestore)
        {
            lock (_startStopLocker)
            {
                // With isRestore the teardown still runs when _stopped is true, for example after
                // Start threw before clearing it.
                if (_stopped && !isRestore)
                {
                    _logger.Debug("DNS proxy already stopped");
                    return;
                }

                _logger.Info("Stopping DNS proxy ...");
                // Set first, so the queued handlers and PerformPingDnsServers see a stopped proxy
                // and return while the teardown runs.
                _stopped = true;

                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                // Cancelled before the helpers are stopped, so loops that watch the token can
                // exit. The ?. covers a restore Stop that runs before any Start created a token.
                Try("cancel the proxy threads", () => _threadCancelToken?.Cancel());
                Try("stop the local domains synchronizer", () => _localDomainsSynchronizer.Stop());
                Try("stop the DNS servers reachability checker", () => _reachabilityChecker.Stop());
                StopListener(ListeningDnsServerIpv4);
                StopListener(ListeningDnsServerIpv6);
                Ipv6Enabled = false;

                Try("stop the local host manager", () => _localHostManager.Stop());
                // Restore and reset share one Try, so if the restore throws, the in-memory backups
                // are kept rather than cleared.
                Try("restore the original DNS settings", () =>
                {
                    _localHostManager.RestoreOriginalSettings();
                    _localHostManager.ResetInMemoryBackups();
                });

                // A null status leaves the registry "Address" as Start last wrote it, which is the
                // IPv4 listening address.
                if (registryAddressStatus != null)
                {
                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, registryAddressStatus);
                }

                _logger.Info("DNS proxy stopped");
            }
        }

        /// <summary>
        /// A null id removes the option instead of storing null, and it is logged as empty
        /// brackets. Nothing happens while there is no host info.
        /// </summary>
        public void SetUserRemoteId(int? userId)
        {
            var hostInfo = _localHostManager.HostInfo;
            if (hostInfo == null)
            {
                return;
            }

            if (userId.HasValue)
            {
                hostInfo[EDns0LocalOptionType.UserId] = userId.Value;
            }
            else
            {
                hostInfo.TryRemove(EDns0LocalOptionType.UserId, out _);
            }

            _logger.Info($"User remote id set to [{userId?.ToString() ?? string.Empty}]");
        }

        /// <summary>
        /// One reachability check that runs to its end whatever the cancellation token says.
        /// </summary>
        public void PingDnsServersForced()
        {
            _reachabilityChecker.CheckDnsServersReachability(false);
        }

        public void InitializeHostInfo()
        {
            _localHostManager.InitializeHostInfo();
        }

        public void UpdateUserInfo(int sessionId)
        {
            _localHostManager.UpdateUserInfo(sessionId);
        }

        /// <summary>
        /// Clears both the checker's and the host manager's counts; ResetFailCounts clears only the
        /// checker's and is the one used on an address change.
        /// </summary>
        public void ResetAllFailCounts()
        {
            ResetFailCounts();
            _localHostManager.ResetFailCounts();
        }

        public void ResetFailCounts()
        {
            _reachabilityChecker.ResetFailCounts();
        }

        /// <summary>
        /// One reachability check that stops early once the proxy is stopped.
        /// </summary>
        public void PerformPingDnsServers()
        {
            // Handlers run this from a pool thread, so the proxy may have stopped between queueing
            // and this check.
            if (_stopped)
            {
                return;
            }

            _reachabilityChecker.CheckDnsServersReachability(true);
        }

        /// <summary>
        /// Detects the IP version again; when it changed, the upstream clients are rebuilt for it
        /// and checked at once.
        /// </summary>
        public void DetectIpVersionChange()
        {
            // Compares the detector's value before and after a fresh detection; if it is
            // unchanged, nothing else happens.
            var previousIpVersion = UpstreamIpVersion;
            _ipVersionDetector.Detect();
            if (previousIpVersion == UpstreamIpVersion)
            {
                return;
            }

            _logger.Info($"Upstream IP version changed from [{previousIpVersion}] to [{UpstreamIpVersion}]");
            // While stopped the new version is only recorded; the next Start detects it again
            // anyway.
            if (!_stopped)
            {
                _reachabilityChecker.InitializeClients();
                PingDnsServersForced();
            }
        }

        /// <summary>
        /// _disposed is set before Stop, so a second Dispose returns at once. Stop(false) does not
        /// restore again a proxy that is already stopped. The handlers are removed before the
        /// helpers are disposed, so they cannot call back into a disposed proxy.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Stop(false);

            _reachabilityChecker.DnsServersReachabilityFailed -= OnDnsServersReachabilityFailed;
            _localDomainsSynchronizer.ConfigurationChanged -= OnConfigurationChanged;
            _localDomainsSynchronizer.RemoteDiagnosticsRequested -= OnRemoteDiagnosticsRequested;

            Try("dispose the local domains synchronizer", () => _localDomainsSynchronizer.Dispose());
            Try("dispose the DNS servers reachability checker", () => _reachabilityChecker.Dispose());
            Try("dispose the remote diagnostics runner", () => _remoteDiagnosticsRunner.Dispose());
            Try("dispose the local host manager", () => _localHostManager.Dispose());
        }

        /// <summary>
        /// Tries SetupDnsListenerRetries times, SetupDnsListenerRetriesInterval seconds apart; the
        /// last failure is thrown.
        /// </summary>
        private ListeningDnsServer SetupListener(InterfaceProtocolType protocol, ListeningDnsServer previous)
        {
            // At least one attempt even when the setting is zero or negative. Example: retries 3
            // and interval 5 means attempts 1 and 2 fail and sleep 5000 ms each, and attempt 3
            // throws, after 10 s of waiting. The sleeps run while Start holds _startStopLocker, so
            // a Stop waits for them.
            var retries = Math.Max(1, _configuration.SetupDnsListenerRetries);
            for (var attempt = 1; ; attempt++)
            {
                // Declared outside the try, so the catch can stop a server that was created but
                // failed to start.
                DnsServer server = null;
                try
                {
                    var address = protocol == InterfaceProtocolType.Ipv4
                        ? _networkAdapterProvider.GetListeningAddress(DnsPort, previous)
                        : _networkAdapterProvider.GetListeningAddressIpv6(DnsPort, previous);
                    // An empty address becomes an exception, so it goes through the same retry
                    // path as a bind failure.
                    if (address.IsEmpty())
                    {
                        throw new InvalidOperationException($"No {protocol.ToIpString()} listening address available on port {DnsPort}");
                    }

                    var ipAddress = IPAddress.Parse(address);
                    server = new DnsServer(new IPEndPoint(ipAddress, DnsPort), _configuration.UdpListenersCount, _configuration.TcpListenersCount);
                    // The lambdas capture protocol, so the query processor knows which listener a
                    // query arrived on.
                    server.QueryReceived += (sender, e) => OnQueryReceived(protocol, e);
                    server.ExceptionThrown += (sender, e) => OnExceptionThrown(protocol, e);
                    server.Start();

                    _logger.Info($"Listening to {protocol.ToIpString()} DNS queries on {ipAddress} port {DnsPort}");
                    // ListenersRunning is set only after Start returned; StopListener relies on it
                    // to skip listeners that never ran.
                    return new ListeningDnsServer(protocol, ipAddress, server) { ListenersRunning = true };
                }
                catch (Exception e)
                {
                    Try("stop a failed DNS listener", () => server?.Stop());
                    if (attempt >= retries)
                    {
                        _logger.Error($"Failed to listen to {protocol.ToIpString()} DNS queries after {attempt} attempts", e);
                        // The rethrow keeps the stack trace. For IPv4 it reaches Start's caller,
                        // and TrySetupIpv6Listener catches it for IPv6.
                        throw;
                    }

                    _logger.Warn($"Failed to listen to {protocol.ToIpString()} DNS queries (attempt {attempt} of {retries}), retrying ...", e);
                    Thread.Sleep(_configuration.SetupDnsListenerRetriesInterval * 1000);
                }
            }
        }

        private ListeningDnsServer TrySetupIpv6Listener()
        {
            // With no IPv6 address configured or no OS support, no bind is attempted at all.
            if (_configuration.ListeningAddressesIpv6.IsEmpty() || !Socket.OSSupportsIPv6)
            {
                return null;
            }

            try
            {
                return SetupListener(InterfaceProtocolType.Ipv6, ListeningDnsServerIpv6);
            }
            catch (Exception e)
            {
                _logger.Warn("IPv6 DNS listener not available, IPv6 disabled", e);
                return null;
            }
        }

        private void StopListener(ListeningDnsServer listener)
        {
            // Does nothing for a null or already stopped listener, so Stop can run twice or
            // without an IPv6 listener.
            if (listener == null || !listener.ListenersRunning)
            {
                return;
            }

            Try($"stop the {listener.Protocol.ToIpString()} DNS listener", () => listener.Server.Stop());
            listener.ListenersRunning = false;
        }

        private async Task OnQueryReceived(InterfaceProtocolType protocol, QueryReceivedEventArgs e)
        {
            // A null query gets no response filled in here.
            var query = _queryProcessor.GetReceivedQuery(protocol, e);
            if (query != null)
            {
                await _queryProcessor.PopulateQueryResponse(query, protocol, e);
            }
        }

        private Task OnExceptionThrown(InterfaceProtocolType protocol, ExceptionEventArgs e)
        {
            // Listener errors are only logged; the listener is not restarted here.
            _logger.Debug($"{protocol.ToIpString()} DNS listener error", e.Exception);
            return Task.CompletedTask;
        }

        /// <summary>
        /// After PingDnsServersFailuresLimit failed checks the whole service restarts, on a pool
        /// thread since the restart stops the checker that raised this.
        /// </summary>
        private void OnDnsServersReachabilityFailed(object sender, EventArgs e)
        {
            _logger.Info("DNS servers reachability failed, restarting the service ...");
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Caught because an unhandled exception on a pool thread ends the process.
                try
                {
                    WindowsAgent?.RestartService();
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to restart the service", ex);
                }
            });
        }

        /// <summary>
        /// A changed dashboard configuration: validate again, rebuild the local domains, and keep the
        /// new timestamp only once that worked, so a failure is retried at the next heartbeat.
        /// </summary>
        private void OnConfigurationChanged(object sender, LocalDomainsConfigEventArgs e)
        {
            // Caught here so that a failure does not propagate back into the synchronizer that
            // raised the event.
            try
            {
                _logger.Info($"Dashboard configuration changed (updated at {e.Updated_At}), refreshing local domains ...");
                if (WindowsAgent != null)
                {
                    WindowsAgent.Validated = false;
                }

                _localHostManager.UpdateHostInfo(true, false);
                // Reached only when UpdateHostInfo returned without throwing.
                _localDomainsSynchronizer.LastUpdatedTimestamp = e.Updated_At;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to refresh the dashboard configuration", ex);
            }
        }

        private void OnRemoteDiagnosticsRequested(object sender, RemoteDiagnosticsRequestedEventArgs e)
        {
            _logger.Info($"Remote diagnostics requested for report [{e.ReportId}]");
            _remoteDiagnosticsRunner.Run(e.ReportId);
        }

        /// <summary>
        /// An address change may change the reachable upstream: the failure count starts over and
        /// the IP version and reachability are checked again. Muted while the agent changes the
        /// settings itself.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // A cheap check on the raising thread before queueing; PerformPingDnsServers checks
            // _stopped again, since a Stop can come in between.
            if (_pauseNetworkChangeEventHandler || _stopped)
            {
                return;
            }

            _logger.Debug("Network address change detected, checking DNS servers reachability ...");
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Runs on a pool thread, so the NetworkChange thread is not held up by the
                    // checks. Counts are reset first, so failures from before the change do not
                    // count towards the limit; the version check may already rebuild the clients
                    // and force a check before the regular one runs.
                    ResetFailCounts();
                    DetectIpVersionChange();
                    PerformPingDnsServers();
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to handle a network address change", ex);
                }
            });
        }

        private void Try(string description, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Failures are logged at Debug and swallowed, so each teardown step runs even when
                // an earlier one threw.
                _logger.Debug($"Failed to {description}", e);
            }
        }
    }
}
