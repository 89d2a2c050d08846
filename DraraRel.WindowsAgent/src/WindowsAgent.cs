/*
 * Runs a Windows service that registers the machine with a server and, if registration succeeds,
 * hosts a local DNS proxy. OnStart writes the version to the registry and hands the slow work to a
 * thread-pool thread: restore network settings, run one update and diagnostics pass, register,
 * then start the proxy on a second pool thread that sets the Running key to 1. Pause, stop and
 * restart all go through StopProxy, which detaches the standby-event handler and stops the proxy;
 * continue and restart start it again. Power events and standby events from the event logger both
 * feed the static Configuration._systemIsSleeping flag, which decides whether restarts, network
 * restoration and the Running write on stop happen.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using log4net;
using DraraRel.WindowsAgent.Common.Windows;

namespace DraraRel.WindowsAgent
{
    /// <summary>
    /// The constructor hands this instance to the registrator and the DNS proxy, so their code can
    /// reach the public members declared here.
    /// </summary>
    public class WindowsAgent : ServiceBase, IWindowsAgent
    {
        private readonly object _suspendLocker = new object();
        /// <summary>
        /// Guards _validated so the Validated property can be read and written safely from
        /// different threads, such as the registration work that runs on the thread pool.
        /// </summary>
        private readonly object _validatedLocker = new object();
        private readonly ILog _logger;
        private readonly IEventLogger _eventLogger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly ILocalHostManager _localHostManager;
        private readonly IClient _client;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly IDnsProxy _dnsProxy;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly IAutoUpdateRunner _autoUpdateRunner;
        private readonly IWindowsAgentRegistrator _windowsAgentRegistrator;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IDiagnosticsDownloader _diagnosticsDownloader;
        private readonly IManagementInstrumentation _managementInstrumentation;
        private readonly IDnsRegistryCleaner _dnsRegistryCleaner;

        private static string[] _startArgs;

        private bool _gdpr;
        private bool _validated;
        private DateTime _lastPowerEventTime;
        /// <summary>
        /// Created in InitializeComponent and released in Dispose(bool).
        /// </summary>
        private IContainer components;

        public bool Validated
        {
            get
            {
                lock (_validatedLocker) return _validated;
            }
            set
            {
                lock (_validatedLocker) _validated = value;
            }
        }

        public bool Gdpr
        {
            get => _gdpr;
            set => _gdpr = value;
        }

        /// <summary>
        /// Set once in the constructor from uniqueMachineIdentifier.Generate() and never changed
        /// afterward.
        /// </summary>
        public string MachineId { get; }

        public WindowsAgent(
            ILog logger,
            IEventLogger eventLogger,
            IConfiguration configuration,
            IWindowsRegistry windowsRegistry,
            ILocalHostManager localHostManager,
            IClient client,
            IUniqueMachineIdentifier uniqueMachineIdentifier,
            INetworkAdapterProvider networkAdapterProvider,
            IDnsProxy dnsProxy,
            INetworkRoutesProvider networkRoutesProvider,
            IAutoUpdateRunner autoUpdateRunner,
            IWindowsAgentRegistrator windowsAgentRegistrator,
            IEnvironmentProvider environmentProvider,
            IDiagnosticsDownloader diagnosticsDownloader,
            IManagementInstrumentation managementInstrumentation,
            IDnsRegistryCleaner dnsRegistryCleaner)
        {
            _logger = logger;
            _eventLogger = eventLogger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _localHostManager = localHostManager;
            _client = client;
            _networkAdapterProvider = networkAdapterProvider;
            _dnsProxy = dnsProxy;
            _networkRoutesProvider = networkRoutesProvider;
            _autoUpdateRunner = autoUpdateRunner;
            _windowsAgentRegistrator = windowsAgentRegistrator;
            _environmentProvider = environmentProvider;
            _diagnosticsDownloader = diagnosticsDownloader;
            _managementInstrumentation = managementInstrumentation;
            _dnsRegistryCleaner = dnsRegistryCleaner;
            // The back-references are set before any start-up code runs, so the registrator and
            // proxy can use them from their first call.
            _windowsAgentRegistrator.WindowsAgent = this;
            _dnsProxy.WindowsAgent = this;
            _lastPowerEventTime = DateTime.MinValue;

            // Must come after the field assignments because InitializeComponent reads
            // _configuration.ServiceName.
            InitializeComponent();
            // Runs from the constructor, so the preshutdown flag is already in place when the
            // service control manager starts the service.
            InitializePreShutdown();

            MachineId = uniqueMachineIdentifier.Generate();
        }

        /// <summary>
        /// Removing the handler before adding it means repeated calls leave exactly one
        /// subscription. If Initialize throws, the failure is only logged at debug level, and the
        /// agent keeps running without standby events from the event log.
        /// </summary>
        private void InitializeEventLog()
        {
            try
            {
                _eventLogger.EventRaised -= EventRaised;
                _eventLogger.EventRaised += EventRaised;
                _eventLogger.Initialize(EventLog, ServiceName, "Application");
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to initialize event log", ex);
            }
        }

        /// <summary>
        /// ServiceBase has no public switch for preshutdown. This reads its private
        /// acceptedCommands integer through reflection and ORs in AcceptPreshutdown, so preshutdown
        /// notices arrive in OnCustomCommand. If the field is not found, nothing changes and only
        /// the normal shutdown callback applies.
        /// </summary>
        private void InitializePreShutdown()
        {
            var fieldInfo = typeof(ServiceBase).GetField("acceptedCommands", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                var value = (int)fieldInfo.GetValue(this);
                value |= (int)ServiceCommand.AcceptPreshutdown;
                fieldInfo.SetValue(this, value);
            }
        }

        /// <summary>
        /// Returns quickly. Registration is queued to the thread pool, so the service control
        /// manager sees the start complete while registration is still running.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _startArgs = args;

            _logger.Info("***********************************************************************");
            _logger.Info($"{_configuration.ServiceName} v{_configuration.Version.ToString(3)}");
            _logger.Info($"Operating System: {_environmentProvider.OSVersion}");
            _logger.Info($"OS Caption: {_managementInstrumentation.GetOsCaption()}");
            _logger.Info($"Architecture: {(_environmentProvider.IsARM64CPU ? ArchitectureType.ARM64 : ArchitectureType.x64)}");
            _logger.Info($"White Label: {_configuration.IsWhiteLabel}");
            _logger.Info("***********************************************************************");

            _windowsRegistry.SetKeyValue(WindowsRegistryKey.Version, _configuration.Version.ToString(3));

            // The registration work runs on a pool thread. If it fails, it calls Stop() from
            // there, which runs OnStop on this instance.
            ThreadPool.QueueUserWorkItem(o =>
            {
                StartAgentRegistration();
            });

            // Runs after the work is queued, so registration may already be in progress before the
            // standby-event handler is attached.
            InitializeEventLog();

            base.OnStart(args);
        }

        /// <summary>
        /// Unlike pause, stop also disposes the event logger, proxy and update runner through
        /// CleanupReferences.
        /// </summary>
        protected override void OnStop()
        {
            _logger.Info("Stopping Windows service ...");

            StopProxy();
            CleanupReferences();

            // While asleep, the Running key is not written and keeps whatever value it had before.
            if (Configuration._systemIsSleeping)
            {
                _logger.Info("SLEEP_TRACE_SKIPPING: Skipping call to set registry Running key while asleep ...");
            }
            else
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Running, 0);
            }

            _logger.Info("Stopped Windows service ...");

            base.OnStop();
        }

        /// <summary>
        /// Only stops the proxy and detaches the standby handler. Nothing is disposed, so
        /// OnContinue can start the same objects again.
        /// </summary>
        protected override void OnPause()
        {
            _logger.Info("SLEEP_TRACE: Pausing Windows service ...");
            _logger.Info("Pausing Windows service ...");

            StopProxy();

            _logger.Info("Windows service paused");
            _logger.Info("SLEEP_TRACE: Paused Windows service ...");

            base.OnPause();
        }

        protected override void OnContinue()
        {
            _logger.Info("SLEEP_TRACE: Resuming Windows service ...");
            _logger.Info("Resuming Windows service ...");

            ResumeAgent();

            _logger.Info("Windows service resumed");
            _logger.Info("SLEEP_TRACE: Resumed Windows service ...");

            base.OnContinue();
        }

        /// <summary>
        /// Stop() goes through the normal OnStop path, which stops the proxy, disposes objects and
        /// writes the Running key.
        /// </summary>
        protected override void OnShutdown()
        {
            _logger.Debug("Stopping Windows service due to shutdown ...");

            Stop();

            _logger.Debug("Windows service stopped due to shutdown");

            base.OnShutdown();
        }

        /// <summary>
        /// Preshutdown reaches the service as a custom command code because InitializePreShutdown
        /// added it to the accepted commands. All other custom codes are ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            if (command == (int)ServiceCommand.Preshutdown)
            {
                _logger.Debug("Stopping Windows service due to preshutdown event");

                CallStopEvent();
            }
        }

        //this fixes windows service not stopping on preshutdown
        private void CallStopEvent()
        {
            // Calls ServiceBase's private ServiceCommandCallback with the Stop code, as if the
            // service control manager had sent Stop. If the method is not found, the
            // null-conditional call does nothing. Any exception is logged at debug level.
            try
            {
                typeof(ServiceBase)
                    .GetMethod("ServiceCommandCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.Invoke(this,
                        new object[]
                        {
                            (int)ServiceCommand.Stop
                        });
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on call stop event", e);
            }
        }

        /// <summary>
        /// Logon and unlock refresh the proxy's user info for that session id and stamp LastApiSync
        /// with the current time. Logoff clears the remote user id by passing null. All other
        /// reasons are ignored. Exceptions are logged so that base.OnSessionChange still runs.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                if (changeDescription.Reason == SessionChangeReason.SessionLogon ||
                    changeDescription.Reason == SessionChangeReason.SessionUnlock)
                {
                    _logger.Info($"New user session event registered => {changeDescription.Reason.ToName()}");

                    _dnsProxy.UpdateUserInfo(changeDescription.SessionId);
                    _dnsProxy.LastApiSync = DateTime.Now;
                }
                else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                {
                    _logger.Info($"New user session event registered => {changeDescription.Reason.ToName()}");
                    _dnsProxy.SetUserRemoteId(null);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed new user session event => {changeDescription.Reason.ToName()}", e);
            }

            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// All three resume kinds collapse to ResumeSuspend, so updateAgentConfigSleepState only
        /// ever sees Suspend or ResumeSuspend. Other statuses are logged and the base result is
        /// returned unchanged.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            _logger.Info($"New power event registered => {powerStatus}");
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    updateAgentConfigSleepState(PowerBroadcastStatus.Suspend);
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeCritical:
                    updateAgentConfigSleepState(PowerBroadcastStatus.ResumeSuspend);
                    break;
                default:
                    _logger.Info($"Power event not supported type => {powerStatus}");
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Standby events from the event logger map onto the same two sleep states as OnPowerEvent,
        /// so either source can set or clear the sleeping flag. An event that carries an error is
        /// logged and does not change the state.
        /// </summary>
        private void EventRaised(object sender, EventRaisedEventArgs e)
        {
            _logger.Info($"Event raised => {e.EventId}");

            if (e.Error != null)
            {
                _logger.Debug($"Event raised with error => {e.Error.Message}");
                return;
            }

            switch (e.EventId)
            {
                case EventId.EnterStandBy:
                    updateAgentConfigSleepState(PowerBroadcastStatus.Suspend);
                    break;
                case EventId.ExitStandBy:
                    updateAgentConfigSleepState(PowerBroadcastStatus.ResumeSuspend);
                    break;
                default:
                    _logger.Info($"EventRaised not supported type => {e.EventId}");
                    break;
            }
        }

        private void OnPowerEventSuspend(PowerBroadcastStatus powerStatus)
        {
            var locked = false;
            try
            {
                locked = Monitor.TryEnter(_suspendLocker);
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on power event locking", e);
            }

            try
            {
                if (locked)
                {
                    _logger.Info($"SLEEP_TRACE_SKIPPING: New power event registered, {powerStatus}, pausing proxy temporarily ...");
                    Configuration._systemIsSleeping = true;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on suspend power event", e);
            }

            try
            {
                if (locked) Monitor.Exit(_suspendLocker);
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on power event unlocking", e);
            }
        }

        /// <summary>
        /// Runs on whichever thread raised the notification and blocks it for 2 s only when waking.
        /// Fail counts are reset on every call, whether suspending or resuming.
        /// </summary>
        private void updateAgentConfigSleepState(PowerBroadcastStatus powerStatus)
        {
            //coming off sleep ... aggressively resume activities
            if (
                Configuration._systemIsSleeping && //was sleeping before this notification
                Configuration._systemIsSleeping != powerStatus.Equals(PowerBroadcastStatus.Suspend)//now not sleeping
               )
            {
                _logger.Info("SLEEP_TRACE: Waking up from sleep. Delaying restarting timers 2s");
                Thread.Sleep(2000);
            }

            // Worked cases: if the flag is true and ResumeSuspend arrives, then true != false, so
            // it waits 2 s and the flag becomes false. If the flag is true and Suspend arrives,
            // then true != true is false, so there is no wait and the flag stays true. If the flag
            // is false, there is never a wait.
            Configuration._systemIsSleeping = (powerStatus == PowerBroadcastStatus.Suspend);

            //reset api and dns down counters immediately - on suspend or resume, increases the fail count each time, since can't access.
            _dnsProxy.ResetAllFailCounts();

            _logger.Info(
                $"==> Updating agent power state due to {powerStatus} to: {Configuration._systemIsSleeping}");
        }

        private void ResumeAgent()
        {
            // The proxy is restarted only if it is stopped. The standby handler that the pause
            // detached is attached again and the sleeping flag is cleared in every case.
            if (_dnsProxy.Stopped)
            {
                // In this case we need to restart service. For some shutdown cases () host go offline. We need to restart this case
                CleanAddress();

                // Unlike StartDnsProxy, this does not call InitializeHostInfo and passes false to
                // Start.
                _dnsProxy.Start(false);
                _autoUpdateRunner.Start();
                _diagnosticsDownloader.Start();
            }

            // Added without removing first. This relies on the preceding pause having detached it
            // in StopProxy, so the handler is not subscribed twice.
            _eventLogger.EventRaised += EventRaised;
            Configuration._systemIsSleeping = false;
        }

        /// <summary>
        /// Blocks the calling thread for RestartServiceDelay seconds; for example, 5 becomes
        /// Task.Delay(5000). StartProxy then only queues the proxy start, so this returns before
        /// the proxy is running.
        /// </summary>
        public void RestartService()
        {
            //do not restart if we're asleep
            if (Configuration._systemIsSleeping)
            {
                _logger.Info(
                    $": Restarting Internal proxies/managers/services/config skipped while device is sleeping ...");

                return;
            }

            _logger.Info("Restarting Windows service ...");

            StopProxy();

            Task.Delay(_configuration.RestartServiceDelay * 1000).Wait();

            StartProxy();
            // Re-attached here because StopProxy detached it.
            _eventLogger.EventRaised += EventRaised;
        }

        /// <summary>
        /// Starts the proxy directly, without OnStart. Registration, the version write and
        /// event-log setup do not happen in this mode.
        /// </summary>
        public void RunAsConsole(string[] args)
        {
            StartProxy();

            Console.WriteLine("Press Enter to exit...");
            Console.ReadLine();

            StopProxy();
            CleanupReferences();
        }

        /// <summary>
        /// Order matters here. Network settings are restored and the Address, AddressIpv6 and
        /// InterfaceInfo keys are cleared before any new proxy start can write them. The update and
        /// diagnostics routines are then called once directly with null sender and arguments.
        /// </summary>
        private void StartAgentRegistration()
        {
            RestoreNetworkSettings();
            CleanAddress();

            _windowsRegistry.SetKeyValue(WindowsRegistryKey.InterfaceInfo, string.Empty);

            _autoUpdateRunner.AutoUpdateProcess(null, null);
            _diagnosticsDownloader.DownloadDiagnosticsFile(null, null);

            // An invalid setup stops the service with ERROR_BADKEY, without contacting the server.
            if (_client.IsValidSetup)
            {
                var response = _windowsAgentRegistrator.Register();
                // Only EXCEPTION stops the service and only SUCCESS starts the proxy. Any other return
                // code leaves the service running with no proxy started.
                if (response.ReturnCode == ReturnCode.EXCEPTION)
                {
                    _logger.Error(
                        "Can't start windows service. Failed to register Windows Client with the server");
                    _eventLogger.WriteEntry("Failed to register Windows Client with the server, please verify settings.",
                        EventLogEntryType.Error, (int)EventId.Error);
                    // ExitCode is set before Stop() so the service control manager receives it
                    // when the service stops.
                    ExitCode = (int)ExitErrorCode.ERROR_UNEXP_NET_ERR;
                    Stop();
                }
                else
                {
                    if (response.ReturnCode == ReturnCode.SUCCESS)
                    {
                        _logger.Info("Starting Windows service ...");
                        StartProxy();
                        _logger.Info("Started Windows service ...");
                    }
                }
            }
            else
            {
                _logger.Error("Can't start windows service. Network Key is invalid");
                _eventLogger.WriteEntry("Invalid agent setup, please verify settings.", EventLogEntryType.Error, (int)EventId.Error);
                ExitCode = (int)ExitErrorCode.ERROR_BADKEY;
                Stop();
            }
        }

        /// <summary>
        /// The empty catch keeps a failure while logging from raising a second exception inside the
        /// AppDomain-wide handler.
        /// </summary>
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                _logger.Error("Oops, some unhandled exception just appeared", e.ExceptionObject as Exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the pool thread queued by StartProxy. On any exception, the proxy is stopped, a
        /// status derived from the exception is written to the Address key, an event-log error is
        /// written, and the whole service is stopped with ERROR_UNEXP_NET_ERR.
        /// </summary>
        private void StartDnsProxy()
        {
            try
            {
                _logger.Info($"Starting local server ...");

                _dnsProxy.InitializeHostInfo();
                _dnsProxy.Start(true);

                _logger.Info($"Local server start process called");
            }
            catch (Exception ex)
            {
                _dnsProxy.Stop(true);

                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, ex.ToAddressStatus());

                _logger.Error("Can't start Windows service", ex);

                _eventLogger.WriteEntry(ex.ToMessage(), EventLogEntryType.Error, (int)EventId.Error);

                ExitCode = (int)ExitErrorCode.ERROR_UNEXP_NET_ERR;

                Stop();
            }
        }

        /// <summary>
        /// The update runner is always stopped. The proxy is stopped with the arguments "-3" and
        /// false, and the address keys are cleared, only when the proxy is not already stopped.
        /// </summary>
        private void StopProxy()
        {
            _logger.Info("Stopping RC Windows threads ...");

            _autoUpdateRunner.Stop();
            // Detaching here means standby events from the event log are not handled while stopped or
            // paused; continue and restart attach the handler again.
            _eventLogger.EventRaised -= EventRaised;

            if (!_dnsProxy.Stopped)
            {
                _dnsProxy.Stop("-3", false);
                CleanAddress();
            }

            _logger.Info("Stopped RC Windows threads ...");
        }

        /// <summary>
        /// The proxy's Dispose is wrapped in try, so a failure there still lets the update runner
        /// be disposed. The event logger is disposed first and is not guarded.
        /// </summary>
        private void CleanupReferences()
        {
            _logger.Info("Disposing RC Windows objects ...");

            _eventLogger.Dispose();

            try
            {
                _dnsProxy?.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error("Error while disposing proxy", e);
            }

            _autoUpdateRunner.Dispose();
        }

        /// <summary>
        /// Returns immediately, so the "Started" log line means the work was queued, not that the
        /// proxy is up. Running is set to 1 only after StartDnsProxy returns on the pool thread.
        /// </summary>
        private void StartProxy()
        {
            _logger.Info("Starting RC Windows threads ...");

            ThreadPool.QueueUserWorkItem(o =>
            {
                StartDnsProxy();

                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Running, 1);
            });

            _logger.Info("Started RC Windows threads ...");
        }

        private bool VerifyCleanStop()
        {
            if (_windowsRegistry.ExistsKey(_windowsRegistry.DefaultWindowsRegistryKey, WindowsRegistryKey.Running))
                return _windowsRegistry.GetKeyValue<int>(WindowsRegistryKey.Running, false) == 0;

            var address = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Address, false) ?? string.Empty;
            var addressIpv6 = _windowsRegistry.GetKeyValue(WindowsRegistryKey.AddressIpv6, false) ?? string.Empty;
            var interfaceInfo = _windowsRegistry.GetKeyValue(WindowsRegistryKey.InterfaceInfo, false) ?? string.Empty;

            return address.IsEmpty() &&
                   addressIpv6.IsEmpty() &&
                   interfaceInfo.IsEmpty();
        }

        /// <summary>
        /// Clears both address keys by writing empty strings rather than deleting them.
        /// </summary>
        private void CleanAddress()
        {
            _windowsRegistry.SetKeyValue(WindowsRegistryKey.Address, string.Empty);
            _windowsRegistry.SetKeyValue(WindowsRegistryKey.AddressIpv6, string.Empty);
        }

        /// <summary>
        /// The four steps run in sequence. An exception in any of them skips the remaining ones and
        /// is only logged, so agent start-up carries on.
        /// </summary>
        private void RestoreNetworkSettings()
        {
            //do not do another restore if we're asleep since the interface will obviously be down
            if (Configuration._systemIsSleeping)
            {
                _logger.Info($"SLEEP_TRACE_SKIPPING: Skipping restore network settings while sleeping ...");
                return;
            }

            try
            {
                _localHostManager.InitializeInMemoryBackups();
                _localHostManager.RestoreOriginalSettings();
                _localHostManager.ResetInMemoryBackups();

                _dnsRegistryCleaner.CleanInterfaces();
            }
            catch (Exception e)
            {
                _logger.Error($"Error while restoring original settings ...", e);
            }
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent only when called with disposing
        /// true, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// These capability flags decide which callbacks the service control manager delivers:
        /// pause/continue, session change, power and shutdown. AutoLog is off, so ServiceBase
        /// writes no automatic start/stop entries; event-log writes go through _eventLogger
        /// instead. The unhandled-exception handler covers every thread in the AppDomain.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = _configuration.ServiceName;
            CanPauseAndContinue = true;
            CanStop = true;
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
            AutoLog = false;

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }
    }
}
