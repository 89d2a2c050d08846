using log4net;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    /// <summary>
    /// Runs the diagnostics script with the system shell in a work folder under TargetFolder, adds
    /// the info JSON (and the event logs when asked), zips the folder to TargetFolder\TargetFileName
    /// (the work folder, TargetFileName without its extension, is removed once zipped) and, with
    /// ShareResult, uploads the zip. Run returns at once; the work runs on a pool thread.
    /// Every run raises Started first and ends with exactly one of Completed (Success or Cancel),
    /// Shared (the zip was uploaded) or Error.
    /// </summary>
    public class DiagnosticsRunner : IDiagnosticsRunner
    {
        private const string SHELL = "cmd.exe";
        private const string SCRIPT_OUTPUT_FILE_NAME = "diagnostics_output.txt";
        private static readonly string[] EVENT_LOG_NAMES = { "Application", "System" };

        private readonly ILog _logger;
        private readonly IProcessExecuter _processExecuter;
        private readonly IZipProvider _zipProvider;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IFileManager _fileManager;
        private readonly IDiagnosticsUploader _uploader;
        private CancellationTokenSource? _cancellation;
        private Stopwatch _stopwatch = new Stopwatch();
        private DiagnosticsUploadErrorEventArgs? _uploadError;
        private bool _disposed = false;

        public DiagnosticsRunner(ILog logger, IProcessExecuter processExecuter, IZipProvider zipProvider, IJsonSerializer jsonSerializer, IFileManager fileManager, IDiagnosticsUploader uploader)
        {
            _logger = logger;
            _processExecuter = processExecuter;
            _zipProvider = zipProvider;
            _jsonSerializer = jsonSerializer;
            _fileManager = fileManager;
            _uploader = uploader;
            _uploader.Progress += UploaderProgress;
            _uploader.Error += UploaderError;
        }

        public event DiagnosticsCompletedEventHandler? Completed;
        public event DiagnosticsErrorEventHandler? Error;
        public event DiagnosticsProgressEventHandler? Progress;
        public event DiagnosticsSharedEventHandler? Shared;
        public event DiagnosticsStartedEventHandler? Started;

        public DiagnosticsRunContext? Context { get; private set; }

        public bool Running { get; private set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int DefaultEstimateTime => 60;

        /// <summary>
        /// A call while a run is going on is ignored.
        /// </summary>
        public void Run(DiagnosticsRunContext context)
        {
            if (Running)
            {
                _logger.Warn("Diagnostics already running, new run ignored");
                return;
            }

            Running = true;
            Context = context;
            _cancellation = new CancellationTokenSource();
            var cancellation = _cancellation;
            Task.Run(() => RunAsync(context, cancellation));
        }

        /// <summary>
        /// The run stops at its next step (or stops waiting for the script or the upload) and
        /// ends with Completed(Cancel).
        /// </summary>
        public void Cancel()
        {
            _cancellation?.Cancel();
        }

        private async Task RunAsync(DiagnosticsRunContext context, CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            var state = DiagnosticsState.PrepareCollect;
            Action finish;
            _stopwatch.Restart();

            try
            {
                Started?.Invoke(this, new DiagnosticsStartedEventArgs(context.ReportId));
                ReportProgress("Preparing diagnostics", state, 0);
                var workFolder = Path.Combine(context.TargetFolder, Path.GetFileNameWithoutExtension(context.TargetFileName));
                var targetFile = Path.Combine(context.TargetFolder, context.TargetFileName);
                _logger.Info($"Diagnostics started for report [{context.ReportId}] into '{targetFile}'");

                if (Directory.Exists(workFolder)) Directory.Delete(workFolder, true);
                if (await _fileManager.ExistsAsync(targetFile)) await _fileManager.DeleteFileAsync(targetFile);
                await _fileManager.CreateDirectoryAsync(workFolder);

                state = DiagnosticsState.CollectData;
                ReportProgress("Running diagnostics script", state, 10);
                await RunScript(context.DiagnosticsFilePath, workFolder, token);

                state = DiagnosticsState.CollectInfo;
                ReportProgress("Collecting diagnostics info", state, 60);
                await _fileManager.WriteAllTextAsync(Path.Combine(workFolder, context.InfoFileName), _jsonSerializer.Serialize(context.Info));
                if (context.CollectEventLogs) CollectEventLogs(workFolder);
                token.ThrowIfCancellationRequested();

                state = DiagnosticsState.PrepareUpload;
                ReportProgress("Compressing diagnostics result", state, 70);
                await _zipProvider.Compress(workFolder, targetFile);
                Directory.Delete(workFolder, true);
                token.ThrowIfCancellationRequested();

                if (context.ShareResult)
                {
                    state = DiagnosticsState.Upload;
                    ReportProgress("Uploading diagnostics result", state, 80);
                    _uploadError = null;
                    await _uploader.UploadAsync(context.UploadUrl, context.ClientId, targetFile, cancellation);
                    token.ThrowIfCancellationRequested();

                    var uploadError = _uploadError;
                    if (uploadError != null)
                    {
                        _logger.Error($"Diagnostics error for report [{context.ReportId}]: {uploadError.Message}");
                        finish = () => Error?.Invoke(this, new DiagnosticsErrorEventArgs(uploadError.Message, state, uploadError.Error, context.ReportId));
                    }
                    else
                    {
                        ReportProgress("Diagnostics result shared", DiagnosticsState.Finish, 100);
                        _logger.Info($"Diagnostics result '{targetFile}' shared for report [{context.ReportId}]");
                        finish = () => Shared?.Invoke(this, new DiagnosticsSharedEventArgs(targetFile, context.ReportId));
                    }
                }
                else
                {
                    ReportProgress("Diagnostics finished", DiagnosticsState.Finish, 100);
                    _logger.Info($"Diagnostics completed for report [{context.ReportId}]: '{targetFile}'");
                    finish = () => Completed?.Invoke(this, new DiagnosticsCompletedEventArgs(context.TargetFolder, targetFile, DiagnosticsStatus.Success, context.ReportId));
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Info($"Diagnostics cancelled for report [{context.ReportId}]");
                finish = () => Completed?.Invoke(this, new DiagnosticsCompletedEventArgs(context.TargetFolder, null, DiagnosticsStatus.Cancel, context.ReportId));
            }
            catch (Exception exception)
            {
                var message = $"Diagnostics failed while {state}: {exception.Message}";
                _logger.Error($"Diagnostics error for report [{context.ReportId}]: {message}", exception);
                finish = () => Error?.Invoke(this, new DiagnosticsErrorEventArgs(message, state, exception, context.ReportId));
            }

            // The run is over before its last event, so a handler may start the next run.
            _stopwatch.Stop();
            Running = false;
            finish();
        }

        /// <summary>
        /// The shell's working folder is the work folder, so the script writes its files there.
        /// The script's standard output is kept beside them. A cancel stops waiting for the
        /// script, which is left to finish on its own.
        /// </summary>
        private async Task RunScript(string scriptPath, string workFolder, CancellationToken token)
        {
            if (!await _fileManager.ExistsAsync(scriptPath))
                throw new FileNotFoundException("Diagnostics script not found", scriptPath);

            var script = _processExecuter.ExecuteWithOutput(new ProcessStartInfo
            {
                FileName = SHELL,
                Arguments = $"/c \"{scriptPath}\"",
                WorkingDirectory = workFolder,
                UseShellExecute = false,
                CreateNoWindow = true
            }, false);

            await Task.WhenAny(script, Task.Delay(Timeout.Infinite, token));
            token.ThrowIfCancellationRequested();

            await _fileManager.WriteAllTextAsync(Path.Combine(workFolder, SCRIPT_OUTPUT_FILE_NAME), await script);
        }

        /// <summary>
        /// Writes one text file per log that has entries; under Mono no log keeps any, so nothing
        /// is written.
        /// </summary>
        private void CollectEventLogs(string workFolder)
        {
            foreach (var name in EVENT_LOG_NAMES.Where(EventLog.Exists))
            {
                using (var eventLog = new EventLog(name))
                {
                    var lines = eventLog.Entries.Cast<EventLogEntry>()
                        .Select(entry => $"{entry.TimeGenerated:o} {entry.EntryType} {entry.Source} {entry.InstanceId}: {entry.Message}")
                        .ToList();
                    if (lines.Count > 0) File.WriteAllLines(Path.Combine(workFolder, name + "_eventlog.txt"), lines);
                }
            }
        }

        private void ReportProgress(string message, DiagnosticsState state, int percentage)
        {
            var estimate = Math.Max(0, DefaultEstimateTime - (int)_stopwatch.Elapsed.TotalSeconds);
            Progress?.Invoke(this, new DiagnosticsProgressEventArgs(message, state, estimate, percentage, Context?.ReportId));
        }

        /// <summary>
        /// Upload progress is mapped onto the 80-99% part of the run.
        /// </summary>
        private void UploaderProgress(object sender, DiagnosticsUploadProgressEventArgs e)
        {
            if (Running) ReportProgress("Uploading diagnostics result", DiagnosticsState.Upload, 80 + e.Percentage * 19 / 100);
        }

        private void UploaderError(object sender, DiagnosticsUploadErrorEventArgs e)
        {
            _uploadError = e;
        }

        public void Dispose()
        {
            if (_disposed) return;

            Cancel();
            _uploader.Progress -= UploaderProgress;
            _uploader.Error -= UploaderError;
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
