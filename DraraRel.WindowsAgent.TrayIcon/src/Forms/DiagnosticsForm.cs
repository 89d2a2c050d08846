/*
 * Starts a local diagnostics run, follows the runner's events into a progress bar, a time estimate
 * and a step list, then offers to open the result folder or upload the zip. The result folder and
 * file are remembered from the last successful Completed event and used by the Open folder and
 * Share buttons. Buttons are switched off while work is pending and back on by the event that ends
 * it. Every runner and uploader handler passes through RunOnUiThread. Closing the form unhooks
 * them, cancels pending work and disposes the runner.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraraRel.WindowsAgent.Common.Configurations;
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using DraraRel.WindowsAgent.TrayIcon.Controls;
using log4net;

namespace DraraRel.WindowsAgent.TrayIcon.Forms
{
    /// <summary>
    /// Runs diagnostics on this computer with progress and time estimate, shows where the result
    /// went, opens its folder, and shares it when the user asks and the registry's
    /// DiagnosticsSharingEnabled value allows. The runner's and uploader's events may come from
    /// other threads; they are moved to the UI thread.
    /// </summary>
    public class DiagnosticsForm : Form, IDiagnosticsForm
    {
        private readonly IDiagnosticsRunner _diagnosticsRunner;
        private readonly IDiagnosticsUploader _diagnosticsUploader;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IFileManager _fileManager;
        private readonly IConfiguration _configuration;
        private readonly ILog _logger;
        private readonly Label _messageLabel = new Label { Dock = DockStyle.Top, Height = 36, Text = "Collects diagnostics of this computer for support." };
        private readonly ProgressBar _progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 22, Minimum = 0, Maximum = 100 };
        private readonly Label _estimateLabel = new Label { Dock = DockStyle.Top, Height = 24 };
        /// <summary>
        /// Fill takes whatever space the other docked controls leave; IntegralHeight false lets the
        /// list take any height, not just whole rows.
        /// </summary>
        private readonly ListBox _stepsListBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label _resultLabel = new Label { Dock = DockStyle.Bottom, Height = 36 };
        private readonly Button _runButton = new Button { Text = "Run", AutoSize = true };
        /// <summary>
        /// Stays disabled until a run completes successfully and sets _resultFolder.
        /// </summary>
        private readonly Button _openFolderButton = new Button { Text = "Open folder", AutoSize = true, Enabled = false };
        private readonly Button _shareButton = new Button { Text = "Share", AutoSize = true, Enabled = false };
        private readonly Button _closeButton = new Button { Text = "Close", AutoSize = true };
        /// <summary>
        /// A new source is made for each share; it is only cancelled when the form closes.
        /// </summary>
        private CancellationTokenSource _uploadCancellation;
        /// <summary>
        /// Set only by a successful Completed and kept after a later cancelled run; the buttons
        /// that read these fields are disabled until one exists.
        /// </summary>
        private string _resultFolder;
        private string _resultFile;

        public DiagnosticsForm(IDiagnosticsRunner diagnosticsRunner, IDiagnosticsUploader diagnosticsUploader, IWindowsRegistry windowsRegistry, IEnvironmentProvider environmentProvider, IFileManager fileManager, IConfiguration configuration, ILog logger)
        {
            _diagnosticsRunner = diagnosticsRunner;
            _diagnosticsUploader = diagnosticsUploader;
            _windowsRegistry = windowsRegistry;
            _environmentProvider = environmentProvider;
            _fileManager = fileManager;
            _configuration = configuration;
            _logger = logger;

            Text = "DraraRel Agent diagnostics";
            ClientSize = new Size(480, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(10);
            // Before any run, the label shows the runner's fixed default rather than a live
            // estimate.
            _estimateLabel.Text = $"Estimated time: {_diagnosticsRunner.DefaultEstimateTime.ToText()}";
            // Visibility is decided once, here, so a registry change takes effect only in a new
            // form.
            _shareButton.Visible = SharingEnabled;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            // With RightToLeft flow the first control added sits rightmost, so Close is on the
            // right and Run on the left.
            buttons.Controls.AddRange(new Control[] { _closeButton, _shareButton, _openFolderButton, _runButton });
            // Docked controls are laid out from the last added, so the fill list goes first.
            Controls.AddRange(new Control[] { _stepsListBox, _resultLabel, buttons, _estimateLabel, _progressBar, _messageLabel });

            _runButton.Click += (sender, e) => RunDiagnostics();
            // The async handlers catch their own errors, so nothing escapes to the UI thread.
            _openFolderButton.Click += async (sender, e) => await OpenResultFolderAsync();
            _shareButton.Click += async (sender, e) => await ShareResultAsync();
            _closeButton.Click += (sender, e) => Close();

            // Hooked here and unhooked in OnFormClosed, so a late event never reaches a closed
            // form.
            _diagnosticsRunner.Started += DiagnosticsRunnerStarted;
            _diagnosticsRunner.Progress += DiagnosticsRunnerProgress;
            _diagnosticsRunner.Completed += DiagnosticsRunnerCompleted;
            _diagnosticsRunner.Error += DiagnosticsRunnerError;
            _diagnosticsUploader.Progress += DiagnosticsUploaderProgress;
            _diagnosticsUploader.Completed += DiagnosticsUploaderCompleted;
            _diagnosticsUploader.Error += DiagnosticsUploaderError;
        }

        /// <summary>
        /// Read the same way as the agent reads it for remote diagnostics.
        /// </summary>
        private bool SharingEnabled => _windowsRegistry.GetKeyValue(WindowsRegistryKey.DiagnosticsSharingEnabled, false).TryTo<bool>();

        public void DisposeForm()
        {
            // Makes repeat calls harmless once the form is gone.
            if (IsDisposed) return;

            // Close comes first so that, for a form that is showing, OnFormClosed can unhook
            // handlers and stop work before Dispose.
            Close();
            Dispose();
        }

        /// <summary>
        /// A local run: nothing is reported to the backend and the runner shares nothing itself;
        /// sharing is the Share button's job.
        /// </summary>
        private void RunDiagnostics()
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname, false);
            // When the registry has no hostname, the machine name is used instead.
            var info = new DiagnosticsInfo
            {
                ClientId = clientId,
                Hostname = hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName,
                Username = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Username, false),
                Reason = "Run from the tray icon",
                Timestamp = DateTime.UtcNow
            };
            // With ShareResult false the runner ends with Completed(Success), Completed(Cancel) or
            // Error, never Shared. The name uses a 14-digit UTC timestamp, so runs in the same
            // second reuse a name and the runner deletes the older zip first.
            var context = new DiagnosticsRunContext
            {
                ClientId = clientId,
                // The agent keeps the downloaded script in its folder, which the tray shares.
                DiagnosticsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DiagnosticsConfig.SCRIPT_FILE_NAME),
                Info = info,
                InfoFileName = DiagnosticsConfig.INFO_FILE_NAME,
                TargetFolder = _environmentProvider.TemporaryDirectory,
                TargetFileName = string.Format(DiagnosticsConfig.TARGET_FILE_NAME, info.Timestamp.ToString("yyyyMMddHHmmss")),
                ShareResult = false,
                NotifyBackend = false,
                UploadUrl = _configuration.ApiUrl
            };

            // All three buttons stay off while the run lasts; Completed or Error turns Run back
            // on.
            _runButton.Enabled = _openFolderButton.Enabled = _shareButton.Enabled = false;
            _stepsListBox.Items.Clear();
            _progressBar.Value = 0;
            _resultLabel.Text = string.Empty;
            _messageLabel.Text = "Collecting diagnostics ...";

            // Returns at once; the run's events report how it goes.
            _diagnosticsRunner.Run(context);
        }

        private async Task OpenResultFolderAsync()
        {
            try
            {
                await _fileManager.OpenDirectoryAsync(_resultFolder);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open the diagnostics folder", ex);
                // The folder path is shown so the user can open it by hand.
                _messageLabel.Text = $"Could not open {_resultFolder}: {ex.Message}";
            }
        }

        private async Task ShareResultAsync()
        {
            // Re-enabled only by a failure, so a successful share cannot be repeated until the
            // next successful run.
            _shareButton.Enabled = false;
            _progressBar.Value = 0;
            _messageLabel.Text = "Sharing the result ...";
            _uploadCancellation = new CancellationTokenSource();

            try
            {
                // The uploader reports its own failures through Error. The catch below covers
                // exceptions thrown before the uploader's try, such as a null ApiUrl failing at
                // TrimEnd.
                await _diagnosticsUploader.UploadAsync(_configuration.ApiUrl, _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false), _resultFile, _uploadCancellation);
            }
            catch (Exception ex)
            {
                ShowUploadFailure(ex.Message);
            }
        }

        /// <summary>
        /// Started has no state of its own, so it is listed with DiagnosticsState.None.
        /// </summary>
        private void DiagnosticsRunnerStarted(object sender, DiagnosticsStartedEventArgs e) =>
            RunOnUiThread(() => AddStep(DiagnosticsState.None, "Started"));

        private void DiagnosticsRunnerProgress(object sender, DiagnosticsProgressEventArgs e) => RunOnUiThread(() =>
        {
            // Clamped because ProgressBar throws when Value falls outside Minimum..Maximum.
            _progressBar.Value = Math.Max(0, Math.Min(100, e.Percentage));
            _estimateLabel.Text = $"Estimated time left: {e.EstimateTime.ToText()}";
            AddStep(e.State, e.Message);
        });

        private void DiagnosticsRunnerCompleted(object sender, DiagnosticsCompletedEventArgs e) => RunOnUiThread(() =>
        {
            _runButton.Enabled = true;
            // After a cancel only Run comes back; Open folder and Share stay off even if an
            // earlier result exists.
            if (e.Status != DiagnosticsStatus.Success)
            {
                _messageLabel.Text = $"Diagnostics ended: {e.Status}";
                return;
            }

            _resultFolder = e.TargetFolder;
            // TargetFile may be a full path or a name in TargetFolder; Path.Combine takes either.
            _resultFile = Path.Combine(e.TargetFolder, e.TargetFile);
            _progressBar.Value = 100;
            _estimateLabel.Text = string.Empty;
            _messageLabel.Text = "Diagnostics completed.";
            _resultLabel.Text = $"Result: {_resultFile}";
            _openFolderButton.Enabled = true;
            _shareButton.Enabled = true;
        });

        /// <summary>
        /// The runner's Error goes through ShowFailure, which marshals to the UI thread itself.
        /// </summary>
        private void DiagnosticsRunnerError(object sender, DiagnosticsErrorEventArgs e) => ShowFailure(e.Message);

        private void DiagnosticsUploaderProgress(object sender, DiagnosticsUploadProgressEventArgs e) =>
            RunOnUiThread(() => _progressBar.Value = Math.Max(0, Math.Min(100, e.Percentage)));

        private void DiagnosticsUploaderCompleted(object sender, DiagnosticsUploadCompletedEventArgs e) => RunOnUiThread(() =>
        {
            _progressBar.Value = 100;
            _messageLabel.Text = $"Shared {Path.GetFileName(e.FileName)}.";
        });

        /// <summary>
        /// Upload errors, whether raised or caught in ShareResultAsync, share one path that turns
        /// Share back on for another try.
        /// </summary>
        private void DiagnosticsUploaderError(object sender, DiagnosticsUploadErrorEventArgs e) => ShowUploadFailure(e.Message);

        private void ShowFailure(string message) => RunOnUiThread(() =>
        {
            _runButton.Enabled = true;
            _messageLabel.Text = $"Diagnostics failed: {message}";
        });

        private void ShowUploadFailure(string message) => RunOnUiThread(() =>
        {
            _shareButton.Enabled = true;
            _messageLabel.Text = $"Sharing failed: {message}";
        });

        /// <summary>
        /// Each step is a ListItem: the runner's state as value, its message as text.
        /// </summary>
        private void AddStep(DiagnosticsState state, string message)
        {
            _stepsListBox.Items.Add(new ListItem(state, message));
            // Scrolls so the newest step is always in view.
            _stepsListBox.TopIndex = _stepsListBox.Items.Count - 1;
        }

        private void RunOnUiThread(Action action)
        {
            // Events that arrive before the window handle exists or after disposal are dropped,
            // since BeginInvoke needs a live handle.
            if (IsDisposed || !IsHandleCreated) return;

            // BeginInvoke queues the work without waiting, so the runner's pool thread is never
            // held up by the UI.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Closing stops a run or upload still going; the form owns its runner (each resolve
        /// builds a new one).
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unhooking first keeps events raised by the cancels below from reaching a closed
            // form.
            _diagnosticsRunner.Started -= DiagnosticsRunnerStarted;
            _diagnosticsRunner.Progress -= DiagnosticsRunnerProgress;
            _diagnosticsRunner.Completed -= DiagnosticsRunnerCompleted;
            _diagnosticsRunner.Error -= DiagnosticsRunnerError;
            _diagnosticsUploader.Progress -= DiagnosticsUploaderProgress;
            _diagnosticsUploader.Completed -= DiagnosticsUploaderCompleted;
            _diagnosticsUploader.Error -= DiagnosticsUploaderError;
            // A cancelled upload raises no event.
            _uploadCancellation?.Cancel();
            // The run is cancelled before the runner is disposed, so its pending task ends on its
            // own.
            if (_diagnosticsRunner.Running) _diagnosticsRunner.Cancel();
            _diagnosticsRunner.Dispose();

            base.OnFormClosed(e);
        }
    }
}
