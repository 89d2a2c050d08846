/*
 * Polls a remote service on a fixed timer and turns its heartbeat replies into events. Each tick
 * pauses the timer, sends a heartbeat, raises ConfigurationChanged when the reply's UpdatedTime
 * differs from LastUpdatedTimestamp, and raises RemoteDiagnosticsRequested for a new diagnostic
 * creation time with a positive report id, then restarts the timer. The last seen diagnostic time
 * is kept in the Windows registry, while the configuration timestamp lives only in memory and is
 * set from outside. The timer is built in the constructor but runs only after Start is called.
 */
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Dns.LocalDomains;
using log4net;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public class LocalDomainsSynchronizer : ILocalDomainsSynchronizer, IDisposable
    {
        private readonly ILog _logger;

        private readonly IConfiguration _configuration;

        private readonly IWindowsRegistry _windowsRegistry;

        private readonly IDnsClientFactory _dnsClientFactory;

        private readonly IEdns0OptionsProvider _eDns0OptionsProvider;

        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;

        private readonly ILocalHostManager _localHostManager;

        private readonly IClient _client;

        private bool _disposed;

        /// <summary>
        /// Null after disposal, which turns Start and Stop into no-ops through the null-conditional
        /// calls.
        /// </summary>
        private Timer _syncTimer;

        /// <summary>
        /// Compared with each heartbeat's UpdatedTime; this class never assigns it itself, so until
        /// a caller sets it, every successful heartbeat with a non-null UpdatedTime counts as a
        /// change.
        /// </summary>
        private string lastUpdatedTimestamp;

        public event ConfigurationChangedEventHandler ConfigurationChanged;
        public event RemoteDiagnosticsRequestedEventHandler RemoteDiagnosticsRequested;

        public LocalDomainsSynchronizer(ILog logger, IConfiguration configuration,
            IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory, IEdns0OptionsProvider eDns0OptionsProvider,
            IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy, ILocalHostManager localHostManager, IClient client)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _eDns0OptionsProvider = eDns0OptionsProvider;
            _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
            _localHostManager = localHostManager;
            _client = client;

            // The configured interval is in seconds; for example, a value of 30 gives a 30000
            // millisecond period.
            _syncTimer = new Timer(_configuration.LocalDomainsSyncInterval * 1000);
            _syncTimer.Elapsed += SyncProcess;
        }

        public string LastUpdatedTimestamp
        {
            get { return lastUpdatedTimestamp; }
            set { lastUpdatedTimestamp = value; }
        }


        public void Stop()
        {
            _syncTimer?.Stop();
        }

        public void Start()
        {
            _syncTimer?.Start();
        }

        public void SyncProcess(object sender, ElapsedEventArgs e)
        {
            // Pausing the timer while the heartbeat runs keeps ticks from piling up during a slow
            // call; the timer is restarted at the end whether or not the attempt failed.
            Stop();
            
            try
            {
                var task = Task.Run(async () =>
                {
                    return await _client.SendHeartbeatAsync();
                });

                // Blocks this timer thread until the heartbeat completes; a failure surfaces here
                // as an exception and lands in the catch below.
                HeartbeatResponse response = task.Result;

                if (IsSyncRequire(response))
                {
                    ConfigurationChanged?.Invoke(this, new LocalDomainsConfigEventArgs(response.UpdatedTime));
                }

                if(IsDiagnosticsRequire(response))
                {
                    // A report id that does not convert to a positive integer raises no event,
                    // even though the registry has already recorded the new creation time.
                    int reportId = response.DiagnosticReportId.TryTo<int>();

                    if (reportId > 0)
                    {
                        RemoteDiagnosticsRequested?.Invoke(this, new RemoteDiagnosticsRequestedEventArgs(reportId));
                    }
                }
            } catch (Exception ex)
            {
                // Failures from the heartbeat or from event handlers are only logged at debug
                // level; the next tick tries again.
                _logger.Debug("Local domains and resolvers synchronization process", ex);
            }

            Start();
        }

        private bool IsSyncRequire(HeartbeatResponse response)
        {
            if (response.Success)
            {
                _logger.Debug($"Last updated timestamp: {lastUpdatedTimestamp}, Current timestamp: {response.UpdatedTime}, SyncRequired: {lastUpdatedTimestamp != response.UpdatedTime}");
                // Plain string inequality, so any difference, not only a newer time, triggers a
                // sync.
                return lastUpdatedTimestamp != response.UpdatedTime;
            }
            return false;
        }

        private bool IsDiagnosticsRequire(HeartbeatResponse response)
        {
            if (response.Success && response.DiagnosticCreatedTime.IsNotEmpty())
            {
                // The stored value is overwritten before the comparison, so a given creation time
                // requests diagnostics only once, even across agent restarts.
                string diagnosticsRequest = _windowsRegistry.GetKeyValue(WindowsRegistryKey.LastRemoteDiagnosticsRequest, false);
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.LastRemoteDiagnosticsRequest, response.DiagnosticCreatedTime);

                return response.DiagnosticCreatedTime != diagnosticsRequest;
            }

            return false;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _syncTimer?.Stop();
                _syncTimer?.Dispose();
                _syncTimer = null;
            }

            _disposed = true;
        }

    }
}
