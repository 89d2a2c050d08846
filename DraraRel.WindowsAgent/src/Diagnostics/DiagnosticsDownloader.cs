/*
 * On a timer, downloads a diagnostics file through the client, using the configured URL and file
 * name and retrying with growing pauses. The timer period reuses the AutoUpdateInterval setting,
 * in seconds. Each tick stops the timer, runs the whole retry sequence synchronously, then
 * restarts it, so the next tick waits a full interval after the run ends. Failures are only
 * logged, and no result is handed back. Start must be called before any download happens, and
 * Dispose stops and drops the timer.
 */
using log4net;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Clients;
using System;
using System.Timers;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public class DiagnosticsDownloader : IDiagnosticsDownloader, System.IDisposable
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IClient _client;
        private bool _disposed = false;

        private System.Timers.Timer _diagnosticsUpdateTimer;

        public DiagnosticsDownloader(ILog logger, IConfiguration configuration, IClient client)
        {
            _logger = logger;
            _configuration = configuration;
            _client = client;

            // Converts seconds to milliseconds: an interval of 600 becomes 600,000 ms. The timer
            // does not run until Start is called.
            _diagnosticsUpdateTimer = new System.Timers.Timer(_configuration.AutoUpdateInterval * 1000);
            _diagnosticsUpdateTimer.Elapsed += DownloadDiagnosticsFile;
        }

        public void Stop()
        {
            _diagnosticsUpdateTimer?.Stop();
        }

        public void Start()
        {
            _logger.Info("Starting diagnostics download runner with interval: " + ConvertSecondsToDate(_configuration.AutoUpdateInterval));
            _diagnosticsUpdateTimer?.Start();
        }

        public void DownloadDiagnosticsFile(object sender, ElapsedEventArgs e)
        {
            _logger.Info("Starting diagnostics download process");
            // Stopping here and starting below keeps ticks from firing during the retries. The
            // retry method catches errors per attempt, so Start is reached.
            Stop();

            DownloadDiagnosticsFileWithRetries();

            Start();
        }

        /// <summary>
        /// Stops at the first attempt that returns a non-empty path. A thrown error or an empty
        /// path moves on to the next attempt. With a retry setting of 0 or less, only the final
        /// error is logged.
        /// </summary>
        private void DownloadDiagnosticsFileWithRetries()
        {
            for (int attempt = 1; attempt <= _configuration.DownloadDiagnosticsFileRetries; attempt++)
            {
                _logger.Info($"Trying to download diagnostics file, retry {attempt} of {_configuration.DownloadDiagnosticsFileRetries} ...");

                try
                {
                    var downloadFilePath = Task.Run(async () =>
                    {
                        return await _client.DownloadAndVerifyDiagnosticsFileAsync(_configuration.DiagnosticsFileUrl, _configuration.DiagnosticsFileName).ConfigureAwait(false);
                    }).Result;

                    if (!string.IsNullOrEmpty(downloadFilePath))
                    {
                        _logger.Info($"Download successful on attempt {attempt}, file path: {downloadFilePath}");
                        return;
                    }
                    else
                    {
                        _logger.Warn($"Download attempt {attempt} failed: Empty path returned");
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error($"Download attempt {attempt} failed with error: {ex.Message}", ex);
                }

                // Uses the same backoff as the update download: 1000 ms times the attempt number,
                // capped at 5000 ms, with no wait after the last attempt.
                if (attempt < _configuration.DownloadDiagnosticsFileRetries)
                {
                    int waitTime = Math.Min(1000 * attempt, 5000);
                    _logger.Debug($"Waiting {waitTime}ms before next download attempt");
                    System.Threading.Thread.Sleep(waitTime);
                }
            }

            _logger.Error("All diagnostics download attempts failed");
        }

        /// <summary>
        /// For example, 86400 seconds formats as "1d 00:00:00" and 600 as "00:10:00".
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
        /// _disposed guards against repeated calls. Nulling the timer makes later Start and Stop
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _diagnosticsUpdateTimer?.Stop();
                _diagnosticsUpdateTimer?.Dispose();
                _diagnosticsUpdateTimer = null;
            }

            _disposed = true;
        }
    }
}
