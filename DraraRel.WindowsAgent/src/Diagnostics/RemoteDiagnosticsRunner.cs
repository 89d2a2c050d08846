/*
 * Runs diagnostics that the backend requests for a report id and reports their lifecycle back to
 * it. Run queues the work on the thread pool, sends "received", then checks the configuration
 * flag, the registry value and whether the runner is busy. If all pass, it builds a run context
 * from configuration, registry and environment values and hands it to the injected runner. The
 * runner's Started, Completed, Error and Shared events become "started" or "completed" status
 * calls, with a message only for Error, while Progress is only logged. Dispose detaches these
 * handlers, then cancels and disposes the runner.
 */
using log4net;
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Clients;
using System;
using System.IO;
using System.Threading;

namespace DraraRel.WindowsAgent.Diagnostics
{
    /// <summary>
    /// Runs diagnostics requested by the backend and forwards the runner's lifecycle events as
    /// status updates for the report.
    /// </summary>
    public class RemoteDiagnosticsRunner : IRemoteDiagnosticsRunner, IDisposable
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IClient _client;
        /// <summary>
        /// Not readonly so Dispose can clear it; IsAllowed reads its Running and Context to refuse
        /// a request while another run is under way.
        /// </summary>
        private IDiagnosticsRunner _diagnosticsRunner;
        private bool _disposed = false;

        public RemoteDiagnosticsRunner(ILog logger, IConfiguration configuration, IEnvironmentProvider environmentProvider, IWindowsRegistry windowsRegistry, IClient client, IDiagnosticsRunner diagnosticsRunner)
        {
            _logger = logger;
            _configuration = configuration;
            _environmentProvider = environmentProvider;
            _windowsRegistry = windowsRegistry;
            _client = client;

            _diagnosticsRunner = diagnosticsRunner;
            // Handlers are attached once here and detached in Dispose. Every handler except
            // Progress sends a backend status, but only for events that carry a report id.
            _diagnosticsRunner.Progress += DiagnosticsRunnerProgress;
            _diagnosticsRunner.Completed += DiagnosticsRunnerCompleted;
            _diagnosticsRunner.Error += DiagnosticsRunnerError;
            _diagnosticsRunner.Shared += DiagnosticsRunnerShared;
            _diagnosticsRunner.Started += DiagnosticsRunnerStarted;
        }

        /// <summary>
        /// Returns at once; the work runs on a thread-pool thread.
        /// </summary>
        public void Run(int reportId)
        {
            // The async lambda becomes a void-returning callback, so nothing awaits it, and an
            // exception from the status send or the runner is not returned to Run's caller.
            ThreadPool.QueueUserWorkItem(async o =>
            {
                // "received" is sent before the permission check, so the backend sees receipt even
                // when the run is then refused.
                await _client.SendRemoteDiagnosticsStatusAsync(reportId, "received", null);

                if (IsAllowed(reportId))
                {
                    _logger.Debug($"Remote diagnostics report {reportId} is starting ...");
                    var context = BuildDiagnosticsRunContext(reportId);
                    _diagnosticsRunner.Run(context);
                }
            });
        }

        private bool IsAllowed(int reportId)
        {
            // A run needs all three: the configuration flag, the RemoteDiagnosticsEnabled registry
            // value, and no run already in progress. Each failing condition is logged separately,
            // so every reason for a refusal shows up.
            var diagnosticsEnabled = _windowsRegistry.GetKeyValue(WindowsRegistryKey.RemoteDiagnosticsEnabled, false).TryTo<bool>();
            if (!_configuration.allow_remote_diagnostics) _logger.Debug($"Remote diagnostics run for report [{reportId}] is not allowed");
            if (!diagnosticsEnabled) _logger.Debug($"Remote diagnostics run for report [{reportId}] is disabled");
            if (_diagnosticsRunner.Running) _logger.Debug($"Skipped remote diagnostics run for report [{reportId}] due to running for report [{_diagnosticsRunner.Context?.ReportId.ToString() ?? string.Empty}]");

            // Running is read again here rather than reused from the log check above. For bools
            // the single & gives the same result as &&, but it always evaluates Running.
            return (_configuration.allow_remote_diagnostics) && diagnosticsEnabled & (!_diagnosticsRunner.Running);
        }

        private DiagnosticsRunContext BuildDiagnosticsRunContext(int reportId)
        {
            // The info is built first because its Timestamp, formatted as yyyyMMddHHmmss, fills
            // the {0} placeholder of the configured target file name.
            var info = BuildDiagnosticsInfo();
            // Sharing the result needs both the configuration flag and the
            // DiagnosticsSharingEnabled registry value.
            var sharingEnabled = _windowsRegistry.GetKeyValue(WindowsRegistryKey.DiagnosticsSharingEnabled, false).TryTo<bool>();
            // NotifyBackend is fixed to true, and UploadUrl is the configured API URL. The
            // diagnostics file is looked for under the application base folder, and output goes to
            // the temporary directory.
            return new DiagnosticsRunContext
            {
                ClientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false),
                DiagnosticsFilePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, _configuration.DiagnosticsFileName),
                Info = info,
                InfoFileName = _configuration.DiagnosticsInfoFileName,
                TargetFolder = _environmentProvider.TemporaryDirectory,
                TargetFileName = string.Format(_configuration.DiagnosticsTargetFileName, info.Timestamp.ToString("yyyyMMddHHmmss")),
                ShareResult = _configuration.allow_diagnostics_sharing && sharingEnabled,
                NotifyBackend = true,
                UploadUrl = _configuration.ApiUrl,
                ReportId = reportId
            };
        }

        private DiagnosticsInfo BuildDiagnosticsInfo()
        {
            // A non-empty registry hostname wins; otherwise the machine name from the environment
            // provider is used.
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname, false);
            // Timestamp is taken in UTC, so the suffix of the target file name is UTC time as
            // well.
            return new DiagnosticsInfo
            {
                ClientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false),
                Hostname = hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName,
                Username = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Username, false),
                Reason = "Remotely triggered diagnostics",
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Progress is only logged; no status is sent to the backend for it.
        /// </summary>
        private void DiagnosticsRunnerProgress(object sender, DiagnosticsProgressEventArgs e)
        {
            _logger.Debug($"Remote diagnostics progress for report [{e.ReportId}]:");
            _logger.Debug($"=> Percentage: {e.Percentage}%");
            _logger.Debug("=> Estimate Time: " + e.EstimateTime.ToText());
            _logger.Debug("=> Message: " + e.Message);
        }

        /// <summary>
        /// Being async void, this handler is not awaited by the runner that raises the event, and a
        /// failed status send does not propagate back to it.
        /// </summary>
        private async void DiagnosticsRunnerCompleted(object sender, DiagnosticsCompletedEventArgs e)
        {
            _logger.Debug($"Remote diagnostics completed for report [{e.ReportId}] with status {e.Status}");

            // An Error completion sends nothing here; the Error handler reports with the error
            // message instead. Events without a report id are never reported to the backend.
            if (e.ReportId.HasValue && e.Status != DiagnosticsStatus.Error)
                await _client.SendRemoteDiagnosticsStatusAsync(e.ReportId.Value, "completed", null);
        }

        /// <summary>
        /// A failed run is still reported as "completed", with the error message passed as the
        /// extra argument, so the message is what tells it apart from a normal finish.
        /// </summary>
        private async void DiagnosticsRunnerError(object sender, DiagnosticsErrorEventArgs e)
        {
            _logger.Error($"Remote diagnostics failed for report [{e.ReportId}] with error {e.Message}", e.Error);
            if (e.ReportId.HasValue) await _client.SendRemoteDiagnosticsStatusAsync(e.ReportId.Value, "completed", e.Message);
        }

        private async void DiagnosticsRunnerShared(object sender, DiagnosticsSharedEventArgs e)
        {
            _logger.Debug($"Remote diagnostics shared file [{e.FileName}] for report [{e.ReportId}]");
            // A shared result also reports "completed" to the backend.
            if (e.ReportId.HasValue) await _client.SendRemoteDiagnosticsStatusAsync(e.ReportId.Value, "completed", null);
        }

        /// <summary>
        /// For the same report id, this "started" status follows the "received" status that Run
        /// already sent.
        /// </summary>
        private async void DiagnosticsRunnerStarted(object sender, DiagnosticsStartedEventArgs e)
        {
            _logger.Debug($"Remote diagnostics started for report [{e.ReportId}]");
            if (e.ReportId.HasValue) await _client.SendRemoteDiagnosticsStatusAsync(e.ReportId.Value, "started", null);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed guard makes a second call a no-op, and the runner is only released when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // The runner is unsubscribed before Cancel, so events raised while cancelling are
                // not forwarded. This class disposes the injected runner, so it owns it.
                if (_diagnosticsRunner != null)
                {
                    _diagnosticsRunner.Progress -= DiagnosticsRunnerProgress;
                    _diagnosticsRunner.Completed -= DiagnosticsRunnerCompleted;
                    _diagnosticsRunner.Error -= DiagnosticsRunnerError;
                    _diagnosticsRunner.Shared -= DiagnosticsRunnerShared;
                    _diagnosticsRunner.Started -= DiagnosticsRunnerStarted;
                    // Cancel comes before Dispose, so an active run is asked to stop before its
                    // resources are released.
                    _diagnosticsRunner?.Cancel();
                    _diagnosticsRunner?.Dispose();
                    _diagnosticsRunner = null;
                }
            }

            // This flag is set even when disposing is false, so a later call with true will not
            // release the runner.
            _disposed = true;
        }
    }
}
