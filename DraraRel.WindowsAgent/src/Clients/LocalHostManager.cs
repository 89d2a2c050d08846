/*
 * Redirects the DNS servers of the default-route adapters to the proxy's listening addresses and
 * keeps each adapter's original settings, in memory and in the registry, so
 * RestoreOriginalSettings can put them back. From those originals it builds, per protocol, a
 * fallback DNS client and a local domains manager that also carries the dashboard local domains.
 * It fills HostInfo with host, adapter and user values and sends user logins to the API. Start
 * applies the adapters once, then starts two one-shot timers that re-arm themselves, and hands
 * dashboard validation and the first user sync to a pool task. _hostLocker serialises applying,
 * checking and restoring adapters, _userLocker user syncs, and _timerLocker the timers' start,
 * stop and disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Windows;
using log4net;

namespace DraraRel.WindowsAgent.Clients
{
    /// <summary>
    /// Points the default-route adapters at the agent, keeping their original DNS settings in
    /// BackupData and the registry value InterfaceInfo (a crash is repaired at the next start), and
    /// puts them back on restore. The original servers give the fallback clients (LocalClients) and,
    /// with the adapters' suffixes and the dashboard local domains, the local domains managers.
    /// HostInfo holds the values sent as EDNS0 options.
    /// </summary>
    public class LocalHostManager : ILocalHostManager
    {
        // Fake interface of the dashboard local domains; keys their set in OtherDomains.
        private const string DashboardInterfaceName = "Dashboard";

        /// <summary>
        /// Each loop over these handles IPv4 before IPv6. Fallback clients and local domains
        /// managers are built only for these two protocols.
        /// </summary>
        private static readonly InterfaceProtocolType[] Protocols = { InterfaceProtocolType.Ipv4, InterfaceProtocolType.Ipv6 };

        /// <summary>
        /// _hostLocker guards adapter changes, backups and managers; _userLocker keeps user syncs
        /// one at a time; _timerLocker keeps _running, _disposed and timer re-arming consistent.
        /// </summary>
        private readonly object _hostLocker = new object();
        private readonly object _userLocker = new object();
        private readonly object _timerLocker = new object();
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IManagementInstrumentation _managementInstrumentation;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly IDnsServersManager _dnsServersManager;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        private readonly IRouteInterfaceInfoStorage _routeInterfaceInfoStorage;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly ILocalDomainsManagerFactory _localDomainsManagerFactory;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDnsResolutionStrategy;
        private readonly IUserAccountProvider _userAccountProvider;
        private readonly IClient _client;
        private readonly IWindowsAgentRegistrator _windowsAgentRegistrator;

        /// <summary>
        /// Created by the first Start and reused by later ones. After Dispose these fields are
        /// null.
        /// </summary>
        private System.Timers.Timer _interfaceChangeTimer;
        private System.Timers.Timer _userCheckTimer;
        /// <summary>
        /// The default routes last applied, with the agent's addresses already stripped from their
        /// server lists. CheckInterfaces compares new routes against it, and GetCurrentBackups
        /// picks backups by its indexes and protocols.
        /// </summary>
        private List<DefaultRouteInterfaceInfo> _routeInterfaces = new List<DefaultRouteInterfaceInfo>();
        /// <summary>
        /// Null until ClientId is first read or set; afterwards never null.
        /// </summary>
        private string _clientId;
        /// <summary>
        /// _running decides whether a finished timer run re-arms. _disposed also blocks re-arming
        /// and makes Dispose run only once.
        /// </summary>
        private bool _running;
        private bool _disposed;

        public LocalHostManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IEnvironmentProvider environmentProvider, IManagementInstrumentation managementInstrumentation,
            INetworkRoutesProvider networkRoutesProvider, IDnsServersManager dnsServersManager,
            IDnsSettingsManager dnsSettingsManager, IRouteInterfaceInfoStorage routeInterfaceInfoStorage,
            INetworkAdapterProvider networkAdapterProvider, ILocalDomainsManagerFactory localDomainsManagerFactory,
            IDnsClientFactory dnsClientFactory, IInconclusiveDNSResolutionStrategy inconclusiveDnsResolutionStrategy,
            IUserAccountProvider userAccountProvider, IClient client, IWindowsAgentRegistrator windowsAgentRegistrator)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _environmentProvider = environmentProvider;
            _managementInstrumentation = managementInstrumentation;
            _networkRoutesProvider = networkRoutesProvider;
            _dnsServersManager = dnsServersManager;
            _dnsSettingsManager = dnsSettingsManager;
            _routeInterfaceInfoStorage = routeInterfaceInfoStorage;
            _networkAdapterProvider = networkAdapterProvider;
            _localDomainsManagerFactory = localDomainsManagerFactory;
            _dnsClientFactory = dnsClientFactory;
            _inconclusiveDnsResolutionStrategy = inconclusiveDnsResolutionStrategy;
            _userAccountProvider = userAccountProvider;
            _client = client;
            _windowsAgentRegistrator = windowsAgentRegistrator;

            // Read by indexer in the reachability checker: Local until an upstream transport answers.
            HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            // Empty lists rather than null, so code that reads LocalDomains before the first
            // successful validation can enumerate them safely.
            LocalDomains = new DashboardLocalDomains { Domains = new List<string>(), ResolversIpV4 = new List<string>(), ResolversIpV6 = new List<string>() };
        }

        /// <summary>
        /// Each of these is set by the caller after construction and is read through null checks.
        /// While DnsProxy is null, GetListeningAddress gives null, so no adapter is redirected.
        /// </summary>
        public IWindowsAgent WindowsAgent { get; set; }
        public IDnsProxy DnsProxy { get; set; }
        /// <summary>
        /// When this is null, CancellationToken.None is used instead, and IsCancelled then only
        /// waits.
        /// </summary>
        public CancellationTokenSource ThreadCancelToken { get; set; }

        // Never null: the reachability check compares the upstream's TXT answer with it.
        public string ClientId
        {
            // Read from the registry once and then cached. A missing value becomes an empty
            // string, which the reachability check can still compare.
            get => _clientId ?? (_clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false) ?? string.Empty);
            set
            {
                _clientId = value ?? string.Empty;
                SetHostValue(EDns0LocalOptionType.ClientId, _clientId);
            }
        }

        public ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; } = new ConcurrentDictionary<EDns0LocalOptionType, object>();
        /// <summary>
        /// Keyed by interface index. Each value lists that adapter's original settings, one entry
        /// per protocol that was backed up.
        /// </summary>
        public ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; } = new ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>>();
        public ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager> LocalDomainsManagers { get; } = new ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager>();
        public DashboardLocalDomains LocalDomains { get; private set; }
        public ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase> LocalClients { get; } = new ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase>();
        /// <summary>
        /// Each IPv4 and IPv6 address of a default-route adapter, mapped to its interface index.
        /// UpdateInterfaceHostInfo clears and refills it on every apply.
        /// </summary>
        public ConcurrentDictionary<string, int> LocalIpAddresses { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// True only when the last recorded client type is an upstream one. A missing entry, a
        /// non-DnsClientType value, Local, LocalIpv6 and None all give false.
        /// </summary>
        public bool IsDnsServerReachable =>
            HostInfo.TryGetValue(EDns0LocalOptionType.AvailableDnsClientType, out var value) && value is DnsClientType type &&
            type != DnsClientType.Local && type != DnsClientType.LocalIpv6 && type != DnsClientType.None;

        /// <summary>
        /// Called by the proxy once it listens. Validation (dashboard local domains) and the first
        /// user sync run on a pool thread, so a failing API never holds up the proxy.
        /// </summary>
        public void Start()
        {
            _logger.Info("Starting local host manager ...");
            lock (_hostLocker)
            {
                try
                {
                    // If this throws, _routeInterfaces keeps its previous value (empty at the
                    // first start), and the interface timer's CheckInterfaces applies again later.
                    ApplyInterfaces(GetDefaultRoutes());
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to apply the agent DNS settings, the interface timer tries again", e);
                }
            }

            lock (_timerLocker)
            {
                _running = true;
                // ?? reuses the timers of an earlier Start, so a Stop then Start does not leave a
                // second pair of timers running.
                _interfaceChangeTimer = _interfaceChangeTimer ?? CreateTimer(_configuration.InterfaceChangeInterval, CheckInterfaces);
                // A null session id makes UpdateUserInfo sync the active session's user.
                _userCheckTimer = _userCheckTimer ?? CreateTimer(_configuration.UserCheckInterval, () => UpdateUserInfo(null));
                _interfaceChangeTimer.Start();
                _userCheckTimer.Start();
            }

            LogLocalDomains();

            // The Validated flag and the token are read here, before the pool task runs. A cancel
            // made after Start is still seen through the token.
            var validate = WindowsAgent != null && !WindowsAgent.Validated;
            var token = ThreadCancelToken?.Token ?? CancellationToken.None;
            Task.Run(() =>
            {
                // The managers are rebuilt only when validation ran and succeeded. The user sync
                // runs in any case unless the token is already cancelled.
                if (validate && ValidateClient() && !token.IsCancellationRequested) RefreshLocalDomainsManagers();
                if (!token.IsCancellationRequested) UpdateUserInfo(null);
            });
        }

        // The proxy then calls RestoreOriginalSettings to put the adapters back.
        public void Stop()
        {
            // Under _timerLocker, so a timer run that finishes at the same moment reads _running
            // false and does not re-arm.
            lock (_timerLocker)
            {
                _running = false;
                _interfaceChangeTimer?.Stop();
                _userCheckTimer?.Stop();
            }

            _logger.Info("Local host manager stopped");
        }

        /// <summary>
        /// force (or an agent not validated) validates again and rebuilds the local domains managers
        /// with the dashboard local domains of the reply.
        /// </summary>
        public void UpdateHostInfo(bool force, bool checkIpVersionChange)
        {
            // Host values are refreshed on every call, before any IP version check or validation.
            RefreshHostValues();
            if (checkIpVersionChange)
            {
                DnsProxy?.DetectIpVersionChange();
            }

            // WindowsAgent?.Validated == false is false when WindowsAgent is null, so without an
            // agent only force triggers validation.
            if ((force || WindowsAgent?.Validated == false) && ValidateClient())
            {
                RefreshLocalDomainsManagers();
            }
        }

        /// <summary>
        /// User of the session (the active one when null) -> login sync -> registry Username, HostInfo
        /// Username/LoggedInUserSessionId and the remote id (proxy's SetUserRemoteId). A failed sync
        /// keeps the remote id of the same user and clears that of another one.
        /// </summary>
        public void UpdateUserInfo(int? sessionId)
        {
            // One sync at a time: timer runs, the start-up task and session calls wait here in
            // turn.
            lock (_userLocker)
            {
                try
                {
                    var user = sessionId.HasValue ? _userAccountProvider.GetUserInfo(sessionId.Value) : _userAccountProvider.GetUserInfo();
                    if (user == null)
                    {
                        _logger.Info($"No logged-in user found (session {sessionId?.ToString() ?? "active"})");
                        return;
                    }

                    // The caption wins when it is not empty; otherwise the account name is used.
                    var username = user.Caption.IsNotEmpty() ? user.Caption : user.Name;
                    // Read before SetHostValue replaces it below, so the old user can be compared
                    // with the new one.
                    var previousUsername = HostInfo.TryGetValue(EDns0LocalOptionType.Username, out var previous) ? previous as string : null;
                    // .Result blocks this thread until the API call completes. The await runs
                    // inside a pool task, so it does not need this thread's context to resume. A
                    // failure surfaces as an AggregateException that the catch below logs.
                    var userId = Task.Run(async () => await _client.SendApiLoginSync(user)).Result;

                    // Written even when the API sync fails, so the registry names the current user
                    // either way.
                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.Username, username ?? string.Empty);
                    SetHostValue(EDns0LocalOptionType.Username, username);
                    if (sessionId.HasValue)
                    {
                        // Set only for an explicit session. Calls for the active session keep the
                        // session id already stored.
                        HostInfo[EDns0LocalOptionType.LoggedInUserSessionId] = sessionId.Value;
                    }

                    // Example: user A synced with remote id 5. A later failed sync for A keeps id
                    // 5. A failed first sync for user B clears it, so B's queries do not carry A's
                    // id. The name comparison ignores case.
                    if (userId.HasValue)
                    {
                        SetUserRemoteId(userId);
                        // LastApiSync is updated only after a successful login sync.
                        HostInfo[EDns0LocalOptionType.LastApiSync] = DateTime.Now;
                    }
                    else if (!string.Equals(previousUsername, username, StringComparison.OrdinalIgnoreCase))
                    {
                        SetUserRemoteId(null);
                    }

                    _logger.Info($"User [{username}] synced, remote id [{userId?.ToString() ?? string.Empty}]");
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to update the user info", e);
                }
            }
        }

        public void LogLocalDomains()
        {
            // Ordered by protocol, then by interface name, so each run logs in the same order. A
            // null domain set logs as an empty list.
            foreach (var pair in LocalDomainsManagers.OrderBy(o => o.Key))
            {
                var protocol = pair.Key.ToIpString();
                _logger.Info($"Local domains ({protocol}) global: [{string.Join(", ", pair.Value.GlobalDomains?.GetSortedDomains() ?? Enumerable.Empty<string>())}]");
                foreach (var other in pair.Value.OtherDomains.OrEmpty().OrderBy(o => o.Key))
                {
                    _logger.Info($"Local domains ({protocol}) {other.Key}: [{string.Join(", ", other.Value?.GetSortedDomains() ?? Enumerable.Empty<string>())}]");
                }
            }
        }

        // The adapter values come with Start.
        public void InitializeHostInfo()
        {
            // Forced back to Local after the refresh, so the proxy is not reported as reachable
            // until an upstream transport answers again.
            RefreshHostValues();
            HostInfo[EDns0LocalOptionType.AvailableDnsClientType] = DnsClientType.Local;
            _logger.Info($"Host info initialized: {string.Join(", ", HostInfo.OrderBy(o => o.Key).Select(o => $"{o.Key}={o.Value}"))}");
        }

        /// <summary>
        /// The domains become the fake interface's own suffixes (UniqueDnsSuffixes), so their client
        /// wins over the global one.
        /// </summary>
        public DefaultRouteInterfaceInfo BuildFakeInterfaceInfo(InterfaceProtocolType protocol,
            IEnumerable<string> localDomains, IEnumerable<string> dnsServers)
        {
            // Index -1 and Fake mark the dashboard's interface. GetDefaultRoutes,
            // InitializeInMemoryBackups and RestoreOriginalSettings all drop Fake entries, so it
            // never reaches an adapter or the registry. Empty entries and duplicates are removed
            // from both lists.
            return new DefaultRouteInterfaceInfo
            {
                Index = -1,
                Name = DashboardInterfaceName,
                Description = "Dashboard local domains",
                Guid = string.Empty,
                InterfaceProtocol = protocol,
                DnsServerType = DnsServerType.Static,
                DnsServers = dnsServers.OrEmpty().Where(o => o.IsNotEmpty()).Distinct().ToList(),
                DnsSuffixes = new List<string>(),
                UniqueDnsSuffixes = localDomains.OrEmpty().Where(o => o.IsNotEmpty()).Distinct().ToList(),
                Fake = true
            };
        }

        // No failure counts are kept here; the reachability checker keeps its own.
        public void ResetFailCounts()
        {
            _logger.Debug("Resetting local host manager fail counts (none kept)");
        }

        /// <summary>
        /// Restores BackupData (from Start, or from InitializeInMemoryBackups), retried
        /// RestoreSettingsRetries times, RestoreSettingsRetriesInterval s apart; not cancellable, the
        /// proxy cancels before restoring. What failed stays in InterfaceInfo for the next start.
        /// </summary>
        public void RestoreOriginalSettings()
        {
            lock (_hostLocker)
            {
                // Every backed-up protocol of every interface, flattened into one list. Null and
                // Fake entries are skipped.
                var pending = BackupData.Values.SelectMany(o => o.OrEmpty()).Where(o => o != null && !o.Fake).ToList();
                if (pending.Count == 0)
                {
                    _logger.Info("No backed-up DNS settings to restore");
                    return;
                }

                _logger.Info($"Restoring the original DNS settings of {pending.Count} interface(s) ...");
                // Paused while the adapters change and resumed in finally, even if a restore
                // throws.
                PauseNetworkChangeEventHandler(true);
                try
                {
                    // At least one attempt, even when the setting is zero or negative.
                    var retries = Math.Max(1, _configuration.RestoreSettingsRetries);
                    for (var attempt = 1; ; attempt++)
                    {
                        // Keeps only the interfaces that failed. Example with three retries: in
                        // attempts 1 and 2, an IPv4 adapter that WMI still knows just fails and
                        // waits. In attempt 3, or at once for IPv6 or an adapter WMI no longer
                        // knows, RestoreInterface falls back to the registry.
                        pending = pending.Where(o => !RestoreInterface(o, attempt >= retries)).ToList();
                        if (pending.Count == 0 || attempt >= retries) break;

                        _logger.Warn($"Failed to restore {pending.Count} interface(s) (attempt {attempt} of {retries}), retrying ...");
                        // The interval is in seconds, hence the factor of 1000.
                        Thread.Sleep(_configuration.RestoreSettingsRetriesInterval * 1000);
                    }

                    // The cache is flushed only when the loop ends without throwing.
                    _networkAdapterProvider.FlushDns();
                }
                finally
                {
                    PauseNetworkChangeEventHandler(false);
                }

                // Overwrites InterfaceInfo with only the interfaces still unrestored (an empty
                // list on full success), so the next InitializeInMemoryBackups sees only those.
                // BackupData itself is not cleared here.
                _routeInterfaceInfoStorage.StoreInterfaceInfo(pending, WindowsRegistryKey.InterfaceInfo);
                if (pending.Count > 0)
                {
                    _logger.Error($"Failed to restore the original DNS settings of {string.Join(", ", pending.Select(Describe))}");
                }
            }
        }

        // What a previous run left in InterfaceInfo (crash, failed restore), by interface index.
        public void InitializeInMemoryBackups()
        {
            // Null and Fake entries are dropped, as in RestoreOriginalSettings.
            var stored = _routeInterfaceInfoStorage.GetStoredInterfaceInfos(WindowsRegistryKey.InterfaceInfo).OrEmpty().Where(o => o != null && !o.Fake);
            foreach (var group in stored.GroupBy(o => o.Index))
            {
                // TryAdd leaves a backup already in memory for the same index untouched.
                BackupData.TryAdd(group.Key, group.ToList());
            }

            _logger.Info($"In-memory backups initialized with {BackupData.Count} interface(s)");
        }

        public void ResetInMemoryBackups()
        {
            // Only the in-memory copy is cleared; the registry value InterfaceInfo stays as it is.
            BackupData.Clear();
        }

        public void Dispose()
        {
            // Stop clears _running first. Setting _disposed under the same lock as the timers'
            // re-arm check means a run that ends now cannot restart a disposed timer.
            if (_disposed) return;

            Stop();
            lock (_timerLocker)
            {
                _disposed = true;
                _interfaceChangeTimer?.Dispose();
                _userCheckTimer?.Dispose();
                _interfaceChangeTimer = _userCheckTimer = null;
            }
        }

        // Caller holds _hostLocker.
        private void ApplyInterfaces(List<DefaultRouteInterfaceInfo> routes)
        {
            // Collected once per apply. They are stripped from the backups and skipped as fallback
            // servers, so the agent never forwards to itself.
            var agentAddresses = GetAgentAddresses();
            // Computed before the loop below strips the agent's addresses from DnsServers, because
            // PointsToAgent needs the servers as they are now set. An adapter whose protocol has
            // no listener is left alone.
            var toSet = routes.Where(o => GetListeningAddress(o.InterfaceProtocol) != null && !PointsToAgent(o)).ToList();
            _dnsSettingsManager.UnionDnsSettings(routes);

            // Backup = adapter without the agent's addresses; one pointing at the agent keeps its backup.
            foreach (var group in routes.GroupBy(o => o.Index))
            {
                // The backup already held for this index, from an earlier apply or from
                // InitializeInMemoryBackups.
                var previous = BackupData.TryGetValue(group.Key, out var saved) ? saved.OrEmpty().ToList() : new List<DefaultRouteInterfaceInfo>();
                var backups = group.Select(info =>
                {
                    var servers = info.DnsServers.OrEmpty().ToList();
                    var earlier = previous.FirstOrDefault(o => o.InterfaceProtocol == info.InterfaceProtocol);
                    info.DnsServers = servers.Where(o => !agentAddresses.Contains(ParseAddress(o))).ToList();
                    // Example: an adapter listing the agent and one other server, with an earlier
                    // backup for this protocol, keeps that earlier backup. Without one it is saved
                    // with only the other server. An adapter that never listed the agent is saved
                    // as it is now. info itself stays stripped and goes into _routeInterfaces
                    // below.
                    return info.DnsServers.Count() < servers.Count && earlier != null ? earlier : info;
                }).ToList();
                // Earlier entries for other protocols of the same index are kept; this run's
                // entries replace those of the same protocol.
                BackupData[group.Key] = previous.Where(o => backups.All(b => b.InterfaceProtocol != o.InterfaceProtocol)).Concat(backups).ToList();
            }

            // Stored before any adapter is changed, so a crash part-way through leaves the
            // originals in the registry for the next start.
            _routeInterfaceInfoStorage.StoreInterfaceInfo(BackupData.Values.SelectMany(o => o), WindowsRegistryKey.InterfaceInfo);
            SetAgentDnsServers(toSet);
            _routeInterfaces = routes;

            // Read after _routeInterfaces is replaced, so the clients, managers and host values
            // follow the new routes.
            var originals = GetCurrentBackups();
            BuildLocalClients(originals, agentAddresses);
            BuildLocalDomainsManagers(originals);
            UpdateInterfaceHostInfo(routes, originals);
        }

        // Tried SetDnsServersOnDhcpNetworkHintRetries times, RetriesInterval ms apart, until cancelled.
        private void SetAgentDnsServers(List<DefaultRouteInterfaceInfo> routes)
        {
            // With nothing to redirect, the pause and the DNS flush are skipped too.
            if (routes.Count == 0) return;

            PauseNetworkChangeEventHandler(true);
            try
            {
                // At least one attempt per adapter.
                var retries = Math.Max(1, _configuration.SetDnsServersOnDhcpNetworkHintRetries);
                foreach (var info in routes)
                {
                    // toSet holds only routes whose protocol had a listener when it was built.
                    var listening = GetListeningAddress(info.InterfaceProtocol).ToString();
                    for (var attempt = 1; ; attempt++)
                    {
                        if (SetDnsServers(info, new[] { listening }, info.DnsServerType == DnsServerType.DHCP))
                        {
                            _logger.Info($"DNS servers of {Describe(info)} set to [{listening}]");
                            break;
                        }

                        // IsCancelled waits the interval and returns true early on cancellation.
                        // Example: 3 retries and 500 ms give at most 3 tries with 2 waits of 500
                        // ms, and a cancel ends the loop at the next wait.
                        if (attempt >= retries || IsCancelled(_configuration.SetDnsServersOnDhcpNetworkHintRetriesInterval))
                        {
                            _logger.Error($"Failed to set the DNS servers of {Describe(info)} to [{listening}]");
                            break;
                        }
                    }
                }

                // Flushed once, after all adapters, rather than per adapter.
                _networkAdapterProvider.FlushDns();
            }
            finally
            {
                PauseNetworkChangeEventHandler(false);
            }
        }

        // An adapter WMI no longer knows, or failing at the last attempt, is written in the registry.
        private bool RestoreInterface(DefaultRouteInterfaceInfo info, bool lastAttempt)
        {
            // A DHCP adapter is restored by passing null servers with the DHCP flag set. servers
            // stays empty so the registry fallback below writes no static list.
            var dhcp = info.DnsServerType == DnsServerType.DHCP;
            var servers = dhcp ? new List<string>() : info.DnsServers.OrEmpty().ToList();
            if (SetDnsServers(info, dhcp ? null : servers, dhcp))
            {
                _logger.Info($"DNS servers of {Describe(info)} restored to [{(dhcp ? "automatic" : string.Join(", ", servers))}]");
                return true;
            }

            try
            {
                // Only IPv4 adapters that WMI still reports are retried through WMI before the
                // last attempt. Every other failure goes to the registry at once.
                if (!lastAttempt && info.InterfaceProtocol == InterfaceProtocolType.Ipv4 &&
                    _networkAdapterProvider.GetNetworkAdapterConfiguration(info.Index) != null)
                {
                    return false;
                }

                _dnsServersManager.SetDnsServersOnProblematicInterface(info.InterfaceProtocol, info.Guid, info.DhcpNetworkHint, servers);
                _logger.Info($"DNS servers of {Describe(info)} restored through the registry");
                return true;
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to restore {Describe(info)} through the registry", e);
                return false;
            }
        }

        /// <summary>
        /// Exceptions become false, so one adapter's failure does not stop the loops over the
        /// others.
        /// </summary>
        private bool SetDnsServers(DefaultRouteInterfaceInfo info, IEnumerable<string> servers, bool dhcp)
        {
            try
            {
                return _dnsServersManager.SetDnsServers(info.Index, info.InterfaceProtocol, servers, info.DhcpNetworkHint, dhcp);
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to set the DNS servers of {Describe(info)}", e);
                return false;
            }
        }

        private void BuildLocalClients(List<DefaultRouteInterfaceInfo> originals, HashSet<IPAddress> agentAddresses)
        {
            foreach (var protocol in Protocols)
            {
                var family = protocol == InterfaceProtocolType.Ipv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                // Unparseable entries, addresses of the other family and the agent's own addresses
                // are dropped, and duplicates removed.
                var servers = originals.Where(o => o.InterfaceProtocol == protocol).SelectMany(o => o.DnsServers.OrEmpty())
                    .Select(ParseAddress).Where(o => o != null && o.AddressFamily == family && !agentAddresses.Contains(o))
                    .Distinct().ToList();
                if (servers.Count == 0)
                {
                    // Removes a stale client, so no protocol keeps forwarding to servers that are
                    // no longer in the backups.
                    LocalClients.TryRemove(protocol, out _);
                    continue;
                }

                LocalClients[protocol] = _dnsClientFactory.Create(servers, _configuration.DnsQueryTimeout, true, true, false, _inconclusiveDnsResolutionStrategy.Ignore);
                _logger.Info($"Local ({protocol.ToIpString()}) DNS servers: [{string.Join(", ", servers)}]");
            }
        }

        // Replaced whole. The fake interface goes first, so the adapters decide the global client.
        private void BuildLocalDomainsManagers(List<DefaultRouteInterfaceInfo> originals)
        {
            // A snapshot, because ValidateClient on another thread may replace LocalDomains while
            // the managers are built.
            var dashboard = LocalDomains;
            foreach (var protocol in Protocols)
            {
                // A fresh manager is filled and then assigned in one step below, so readers of
                // LocalDomainsManagers never see one half built.
                var manager = _localDomainsManagerFactory.Create(protocol);
                if (dashboard.HasLocalDomains)
                {
                    var resolvers = protocol == InterfaceProtocolType.Ipv4 ? dashboard.ResolversIpV4 : dashboard.ResolversIpV6;
                    manager.AddInterface(BuildFakeInterfaceInfo(protocol, dashboard.Domains, resolvers));
                }

                foreach (var info in originals.Where(o => o.InterfaceProtocol == protocol))
                {
                    manager.AddInterface(info);
                }

                LocalDomainsManagers[protocol] = manager;
            }
        }

        /// <summary>
        /// Takes _hostLocker so it cannot interleave with an apply that is replacing
        /// _routeInterfaces and BackupData.
        /// </summary>
        private void RefreshLocalDomainsManagers()
        {
            lock (_hostLocker)
            {
                BuildLocalDomainsManagers(GetCurrentBackups());
            }

            LogLocalDomains();
        }

        // The first IPv4 default-route adapter gives the host's addresses, MAC and DefaultRoute* values.
        private void UpdateInterfaceHostInfo(List<DefaultRouteInterfaceInfo> routes, List<DefaultRouteInterfaceInfo> originals)
        {
            // Cleared and refilled, so addresses of adapters that left the default route
            // disappear.
            LocalIpAddresses.Clear();
            foreach (var info in routes)
            {
                foreach (var address in new[] { info.IpV4Address, info.IpV6Address }.Where(o => o.IsNotEmpty()))
                {
                    LocalIpAddresses[address] = info.Index;
                }
            }

            // The first IPv4 route, or else the first route of any protocol, or null when there
            // are none. Null removes every value below.
            var primary = routes.FirstOrDefault(o => o.InterfaceProtocol == InterfaceProtocolType.Ipv4) ?? routes.FirstOrDefault();
            // The primary route's IPv6 address when it has one (not null); otherwise the first
            // route that has one.
            var ipv6Address = primary?.IpV6Address ?? routes.FirstOrDefault(o => o.IpV6Address.IsNotEmpty())?.IpV6Address;
            SetHostValue(EDns0LocalOptionType.IpV4Address, primary?.IpV4Address);
            SetHostValue(EDns0LocalOptionType.IpV6Address, ipv6Address);
            SetHostValue(EDns0LocalOptionType.ClientMac, primary?.MacAddress);
            SetHostValue(EDns0LocalOptionType.DefaultRouteInterface, primary?.Guid);
            SetHostValue(EDns0LocalOptionType.DefaultRouteInterfaceName, primary?.Name);
            SetHostValue(EDns0LocalOptionType.DefaultRouteInterfaceIpV4Address, primary?.IpV4Address);
            SetHostValue(EDns0LocalOptionType.DefaultRouteInterfaceIpV6Address, ipv6Address);
            SetHostValue(EDns0LocalOptionType.DefaultRouteInterfaceDhcpNetworkHint, primary?.DhcpNetworkHint);
            foreach (var protocol in Protocols)
            {
                // Comma-joined original servers per protocol. An empty join removes the option.
                var servers = originals.Where(o => o.InterfaceProtocol == protocol).SelectMany(o => o.DnsServers.OrEmpty()).Distinct();
                SetHostValue(protocol == InterfaceProtocolType.Ipv4 ? EDns0LocalOptionType.IpV4DnsServers : EDns0LocalOptionType.IpV6DnsServers, string.Join(",", servers));
            }
        }

        // Changed adapters, or one no longer pointing at the agent (DHCP renewal), are taken over again.
        private void CheckInterfaces()
        {
            // Skipped while the system sleeps or while an apply, restore or refresh holds
            // _hostLocker. TryEnter does not wait, and the one-shot timer re-arms after this
            // return.
            if (Configuration._systemIsSleeping || !Monitor.TryEnter(_hostLocker)) return;

            bool interfacesChanged;
            try
            {
                var current = GetDefaultRoutes();
                // A null result counts as no change.
                interfacesChanged = _networkRoutesProvider.IsNetworkUpdateRequired(current, _routeInterfaces)?.UpdateRequired == true;
                if (interfacesChanged)
                {
                    _networkRoutesProvider.PrintNetworkChanges(current, _routeInterfaces);
                }
                else if (current.All(o => GetListeningAddress(o.InterfaceProtocol) == null || PointsToAgent(o)))
                {
                    return;
                }

                _logger.Info("Default route interfaces changed, applying the agent DNS settings again ...");
                ApplyInterfaces(current);
            }
            finally
            {
                Monitor.Exit(_hostLocker);
            }

            // Logged and checked after the lock is released, so the IP version check does not run
            // under _hostLocker.
            LogLocalDomains();
            if (interfacesChanged)
            {
                // Runs only for a real interface change, not for a plain re-takeover.
                DnsProxy?.DetectIpVersionChange();
            }
        }

        // Also stores the diagnostics switches the remote diagnostics runner and the tray read.
        private bool ValidateClient()
        {
            try
            {
                var response = _windowsAgentRegistrator.Validate();
                if (response == null || !response.Success)
                {
                    _logger.Warn("Client validation failed, dashboard local domains not refreshed");
                    return false;
                }

                // A new object rather than changes to the old one, so a snapshot taken by
                // BuildLocalDomainsManagers stays consistent.
                LocalDomains = new DashboardLocalDomains
                {
                    Domains = response.LocalDomains.OrEmpty().ToList(),
                    ResolversIpV4 = response.LocalResolversIpV4.OrEmpty().ToList(),
                    ResolversIpV6 = response.LocalResolversIpV6.OrEmpty().ToList()
                };
                // Stored as bool.ToString(), that is "True" or "False".
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.DiagnosticsSharingEnabled, response.DiagnosticsSharingEnabled.ToString());
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.RemoteDiagnosticsEnabled, response.RemoteDiagnosticsEnabled.ToString());
                // Successful validation also counts as an API sync for the tray's last sync line.
                HostInfo[EDns0LocalOptionType.LastApiSync] = DateTime.Now;
                if (WindowsAgent != null)
                {
                    WindowsAgent.Validated = true;
                }

                _logger.Info($"Client validated, dashboard local domains [{string.Join(", ", LocalDomains.Domains)}] " +
                             $"resolved by [{string.Join(", ", LocalDomains.ResolversIpV4.Concat(LocalDomains.ResolversIpV6))}]");
                return true;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to validate the client", e);
                return false;
            }
        }

        private void RefreshHostValues()
        {
            // Goes through the ClientId setter. A missing registry value becomes an empty string
            // and removes the ClientId option.
            ClientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            SetHostValue(EDns0LocalOptionType.Guid, _windowsRegistry.GetKeyValue(WindowsRegistryKey.OrganizationId, false));
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname, false);
            // A host name set in the registry wins over the machine name.
            SetHostValue(EDns0LocalOptionType.HostName, hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName);
            try
            {
                // When WMI fails, the OS name from the last successful read stays in HostInfo.
                SetHostValue(EDns0LocalOptionType.OsName, _managementInstrumentation.GetOsCaption());
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to read the OS caption", e);
            }

            SetHostValue(EDns0LocalOptionType.OsVersion, _environmentProvider.OSVersion?.Version.ToString());
            // ToString(3) keeps major.minor.build, e.g. 1.2.3 for version 1.2.3.4.
            SetHostValue(EDns0LocalOptionType.ClientVersion, _configuration.Version.ToString(3));
            // The enum member's name in lower case, e.g. Windows gives "windows".
            SetHostValue(EDns0LocalOptionType.ClientType, Convert.ToString(ClientType.Windows).ToLowerInvariant());
            // The user name last stored by UpdateUserInfo, which also writes it to HostInfo after
            // each sync.
            SetHostValue(EDns0LocalOptionType.Username, _windowsRegistry.GetKeyValue(WindowsRegistryKey.Username, false));
        }

        private void SetUserRemoteId(int? userId)
        {
            // When the proxy is attached it handles the id; otherwise the id is kept in HostInfo
            // directly.
            if (DnsProxy != null)
            {
                DnsProxy.SetUserRemoteId(userId);
            }
            else if (userId.HasValue)
            {
                HostInfo[EDns0LocalOptionType.UserId] = userId.Value;
            }
            else
            {
                HostInfo.TryRemove(EDns0LocalOptionType.UserId, out _);
            }
        }

        // Empty values are removed, so no empty EDNS0 option is sent.
        private void SetHostValue(EDns0LocalOptionType type, string value)
        {
            if (value.IsNotEmpty()) HostInfo[type] = value;
            else HostInfo.TryRemove(type, out _);
        }

        private List<DefaultRouteInterfaceInfo> GetDefaultRoutes()
        {
            // Null and Fake routes are dropped, so only real adapters are compared, redirected and
            // backed up.
            return _networkRoutesProvider.GetNetDefaultRoutes(false).OrEmpty().Where(o => o != null && !o.Fake).ToList();
        }

        // The backups of the adapters now on a default route.
        private List<DefaultRouteInterfaceInfo> GetCurrentBackups()
        {
            // For each current route, the backup entry with the same index and protocol. Routes
            // without one are left out.
            return _routeInterfaces
                .Select(info => BackupData.TryGetValue(info.Index, out var saved) ? saved.OrEmpty().FirstOrDefault(o => o.InterfaceProtocol == info.InterfaceProtocol) : null)
                .Where(o => o != null)
                .ToList();
        }

        // Configured listening addresses, registry Address/AddressIPv6 and the proxy's listeners.
        private HashSet<IPAddress> GetAgentAddresses()
        {
            var addresses = DnsSettingsManager.GetAgentAddresses(_configuration, _windowsRegistry)
                .Concat(Protocols.Select(GetListeningAddress))
                .Where(o => o != null);
            return new HashSet<IPAddress>(addresses);
        }

        private IPAddress GetListeningAddress(InterfaceProtocolType protocol)
        {
            var proxy = DnsProxy;
            // An IPv6 listener counts only when the proxy has IPv6 enabled, so IPv6 adapters are
            // not redirected otherwise.
            var listener = protocol == InterfaceProtocolType.Ipv4 ? proxy?.ListeningDnsServerIpv4
                : proxy?.Ipv6Enabled == true ? proxy.ListeningDnsServerIpv6 : null;
            return listener?.Address;
        }

        private bool PointsToAgent(DefaultRouteInterfaceInfo info)
        {
            var listening = GetListeningAddress(info.InterfaceProtocol);
            var servers = info.DnsServers.OrEmpty().ToList();
            // True only when every listed server is the listener. A list holding the listener and
            // another server, or an empty list, gives false, and the adapter is redirected.
            return listening != null && servers.Count > 0 && servers.All(o => listening.Equals(ParseAddress(o)));
        }

        // Waits, and tells whether the proxy's threads were cancelled meanwhile.
        private bool IsCancelled(int waitMilliseconds)
        {
            // WaitOne returns true only when the token is cancelled before the timeout.
            // CancellationToken.None never signals, so it just sleeps. A negative wait is clamped
            // to 0.
            return (ThreadCancelToken?.Token ?? CancellationToken.None).WaitHandle.WaitOne(Math.Max(0, waitMilliseconds));
        }

        private void PauseNetworkChangeEventHandler(bool pause)
        {
            // Without a proxy there is no handler to pause, so this does nothing.
            if (DnsProxy != null) DnsProxy.PauseNetworkChangeEventHandler = pause;
        }

        // One-shot, started again after each run, so runs never overlap.
        private System.Timers.Timer CreateTimer(int intervalSeconds, Action handler)
        {
            // At least 1 second. With AutoReset false, the timer fires once until its handler
            // starts it again.
            var timer = new System.Timers.Timer(Math.Max(1, intervalSeconds) * 1000) { AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                try
                {
                    // A failing run is only logged at debug level and does not stop the timer from
                    // re-arming.
                    handler();
                }
                catch (Exception ex)
                {
                    _logger.Debug("Local host manager timer run failed", ex);
                }

                lock (_timerLocker)
                {
                    // Re-armed under _timerLocker, so a Stop or Dispose that ran meanwhile wins.
                    if (_running && !_disposed) timer.Start();
                }
            };
            return timer;
        }

        private static IPAddress ParseAddress(string text)
        {
            // Trims spaces first. Null, empty and unparseable text all give null, and callers
            // filter that out.
            return IPAddress.TryParse(text?.Trim() ?? string.Empty, out var address) ? address : null;
        }

        private static string Describe(DefaultRouteInterfaceInfo info)
        {
            return $"{info.Name} ({info.InterfaceProtocol.ToIpString()}, index {info.Index})";
        }
    }
}
