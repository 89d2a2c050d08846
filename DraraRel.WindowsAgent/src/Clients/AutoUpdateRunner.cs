/*
 * Periodically asks the server whether an agent update is needed and, if one is, downloads the
 * installer, checks its signing certificate and runs it silently through msiexec. The constructor
 * builds a timer whose tick calls AutoUpdateProcess. That handler stops the timer, runs one whole
 * check synchronously, then restarts it, so the next wait counts from the end of the previous run.
 * The download is retried with growing pauses, and every failure is logged rather than thrown.
 * Start must be called before any check happens, and Dispose stops and drops the timer.
 */
using log4net;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;

namespace DraraRel.WindowsAgent.Clients
{
    public class AutoUpdateRunner : IAutoUpdateRunner, System.IDisposable
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IProcessExecuter _processExecuter;
        private readonly IClient _client;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly ICertificateValidator _certificateValidator;
        private bool _disposed = false;

        /// <summary>
        /// The period is set once in the constructor. Dispose sets this field to null, after which
        /// Start and Stop do nothing.
        /// </summary>
        private System.Timers.Timer _autoUpdateTimer;

        public AutoUpdateRunner(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IProcessExecuter processExecuter, IClient client, IEnvironmentProvider environmentProvider, ICertificateValidator certificateValidator)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _processExecuter = processExecuter;
            _client = client;
            _environmentProvider = environmentProvider;
            _certificateValidator = certificateValidator;

            // AutoUpdateInterval is in seconds and Timer takes milliseconds, so 3600 becomes
            // 3,600,000 ms. The timer is not started here; Start must be called first.
            _autoUpdateTimer = new System.Timers.Timer(_configuration.AutoUpdateInterval * 1000);
            _autoUpdateTimer.Elapsed += AutoUpdateProcess;
        }

        public void Stop()
        {
            _autoUpdateTimer?.Stop();
        }

        public void Start()
        {
            _logger.Info("Starting auto update process runner with interval: " + ConvertSecondsToDate(_configuration.AutoUpdateInterval));
            _autoUpdateTimer?.Start();
        }


        /// <summary>
        /// Timer callback, run on a thread-pool thread. Stopping first keeps further ticks from
        /// firing during a long download. Start at the end restarts the full interval whatever the
        /// outcome, because the catch below swallows all errors.
        /// </summary>
        public void AutoUpdateProcess(object sender, ElapsedEventArgs e)
        {
            _logger.Info("Starting auto update process");
            Stop();

            try
            {
                // Runs the async check on the thread pool and blocks on Result. A failure arrives
                // as an AggregateException and is handled by the outer catch.
                var updateInfo = System.Threading.Tasks.Task.Run(async () =>
                {
                    return await _client.GetAutoUpdateCheckAsync();

                }).Result;

                // Both conditions are needed: an update flagged as required but without a URL is
                // treated as no update.
                if (updateInfo.IsUpdateRequired && updateInfo.Url.IsNotEmpty())
                {
                    _logger.Debug("Starting update file download");
                    string updateFilePath = DownloadUpdateFile(updateInfo);

                    if (updateFilePath.IsNotEmpty())
                    {
                        _logger.Info("Update file downloaded successfully to " + updateFilePath);

                        // The installer runs only when the downloaded file passes certificate
                        // verification. On failure nothing is installed, and the next tick checks
                        // again.
                        if (_certificateValidator.Verify(updateFilePath))
                        {
                            _logger.Info("Certificate verified successfully, launching update process");
                            RunUpdateFile(updateFilePath);
                        }
                        else
                        {
                            _logger.Error("Certificate verification failed for update file: " + updateFilePath);
                        }
                    }
                    else
                    {
                        _logger.Error("Failed to download update file");
                    }
                }
                else
                {
                    _logger.Info("No update required at this time");
                }
            }
            catch (Exception err)
            {
                _logger.Error("Auto update process", err);
            }

            Start();
        }

        /// <summary>
        /// Tries up to DownloadUpdateFileRetries times and returns the first non-empty path from
        /// the client, or an empty string when every attempt fails. A thrown error and an empty
        /// path both count as a failed attempt. With a setting of 0 or less the loop never runs,
        /// and the method logs the failure and returns empty at once.
        /// </summary>
        private string DownloadUpdateFile(AutoUpdateCheckResponse updateInfo)
        {
            _logger.Info($"Starting download of update file, maximum retries: {_configuration.DownloadUpdateFileRetries}");
            for (int attempt = 1; attempt <= _configuration.DownloadUpdateFileRetries; attempt++)
            {
                try
                {
                    _logger.Debug($"Download attempt {attempt} of {_configuration.DownloadUpdateFileRetries}");
                    string downloadFilePath = System.Threading.Tasks.Task.Run(async () =>
                    {
                        return await _client.DownloadAndVerifyUpdateFileAsync(updateInfo).ConfigureAwait(false);
                    }).Result;

                    if (!string.IsNullOrEmpty(downloadFilePath))
                    {
                        _logger.Info($"Download successful on attempt {attempt}, file path: {downloadFilePath}");
                        return downloadFilePath;
                    }
                    else
                    {
                        _logger.Warn($"Download attempt {attempt} failed: Empty path returned");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Download attempt {attempt} failed with error: {ex.Message}", ex);
                }

                // There is no pause after the last attempt. The wait grows by one second per
                // attempt, capped at five: attempt 1 waits 1000 ms, attempt 3 waits 3000 ms and
                // attempt 7 waits 5000 ms. Sleep blocks the timer's thread for the whole retry
                // sequence.
                if (attempt < _configuration.DownloadUpdateFileRetries)
                {
                    int waitTime = Math.Min(1000 * attempt, 5000);
                    _logger.Debug($"Waiting {waitTime}ms before next download attempt");
                    System.Threading.Thread.Sleep(waitTime);
                }
            }

            _logger.Error("All download attempts failed");
            return string.Empty;
        }

        /// <summary>
        /// Builds an msiexec command line for a quiet install of the downloaded package and
        /// launches it. Errors are logged, not rethrown.
        /// </summary>
        private void RunUpdateFile(string updatePath)
        {
            string arpSystemComponentArg = _windowsRegistry.GetKeyValue(WindowsRegistryKey.InstallARPSystemComponent, false);
            // The registry value is passed on as an MSI property only if present. For example, "1"
            // gives " ARPSYSTEMCOMPONENT=1"; otherwise nothing is appended.
            arpSystemComponentArg = arpSystemComponentArg.IsNotEmpty() ? " ARPSYSTEMCOMPONENT=" + arpSystemComponentArg : arpSystemComponentArg;

            try
            {
                _logger.Info("Launching silent installer ...");

                // /qn installs with no user interface and /i names the package. The path is quoted
                // so that spaces survive.
                string args = "/qn /i \"" + updatePath + "\"" + arpSystemComponentArg;
                // The verbose log switch is optional. If the logs folder under the application
                // base cannot be created, the install still runs, just without /L*vx.
                try
                {
                    string logFolder = System.IO.Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "logs");
                    System.IO.Directory.CreateDirectory(logFolder);
                    string logFile = System.IO.Path.Combine(logFolder, "AutoUpdate.log");
                    args = args + " /L*vx \"" + logFile + "\"";
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to create AutoUpdate log folder.", e);
                }

                _logger.Info($"Executing installer with command line: {args}");

                _processExecuter.Execute(new ProcessStartInfo()
                {
                    WorkingDirectory = _environmentProvider.SystemDirectory,
                    FileName = "msiexec",
                    CreateNoWindow = true,
                    Arguments = args
                }, true);

                _logger.Info("Silent installer launched");
            }
            catch (Exception err)
            {
                _logger.Error("Error while launching silent installer", err);
            }
        }

        /// <summary>
        /// Formats the interval for the log. Here hh is the hours part, not total hours: 90000
        /// seconds gives "1d 01:00:00" and 3600 gives "01:00:00".
        /// </summary>
        private string ConvertSecondsToDate(double seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (time.Days > 0) return time.ToString(@"d\d\ hh\:mm\:ss");
            return time.ToString(@"hh\:mm\:ss");
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed makes repeated calls return at once. Nulling the timer turns later Start and
        /// Stop calls into no-ops through their null-conditional calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _autoUpdateTimer?.Stop();
                _autoUpdateTimer?.Dispose();
                _autoUpdateTimer = null;
            }

            _disposed = true;
        }
    }
}
