/*
 * Each call builds the request body by hand: a multipart header, then the file copied in 64 KB
 * chunks, then the closing boundary. Progress is raised only when the whole percentage changes.
 * Completed is raised only after the server's response has been received. A cancellation token
 * aborts the request mid-flight. FakeUploadAsync sends nothing; it only drives Progress on a
 * timer.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    /// <summary>
    /// Posts a diagnostics zip as multipart/form-data (field "file") to
    /// {baseUrl}/v1/user_agents/{clientId}/diagnostics/upload. Failures are reported through Error
    /// only, never thrown; a cancelled upload raises nothing.
    /// </summary>
    public class DiagnosticsUploader : IDiagnosticsUploader
    {
        private const string UPLOAD_PATH = "/v1/user_agents/{0}/diagnostics/upload";
        /// <summary>
        /// FakeUploadAsync raises 11 progress events (0, 10, ..., 100) with 200 ms between them, so
        /// it takes about 2 seconds.
        /// </summary>
        private const int FAKE_STEPS = 10;
        private const int FAKE_STEP_DELAY = 200;
        private const int BUFFER_SIZE = 64 * 1024;

        private readonly ILog _logger;

        public DiagnosticsUploader(ILog logger)
        {
            _logger = logger;
        }

        public event DiagnosticsUploadCompletedEventHandler? Completed;
        public event DiagnosticsUploadErrorEventHandler? Error;
        public event DiagnosticsUploadProgressEventHandler? Progress;

        /// <summary>
        /// Sends nothing: raises Progress from 0 to 100 in even steps.
        /// </summary>
        public async Task FakeUploadAsync(string baseUrl, byte[] data)
        {
            for (int step = 0; step <= FAKE_STEPS; step++)
            {
                Progress?.Invoke(this, new DiagnosticsUploadProgressEventArgs(step * 100 / FAKE_STEPS));
                // There is no delay after the 100% step, so the method returns right after
                // reporting it.
                if (step < FAKE_STEPS) await Task.Delay(FAKE_STEP_DELAY);
            }
        }

        public async Task UploadAsync(string baseUrl, string clientId, string filePath, CancellationTokenSource cancellation)
        {
            // Trailing slashes are trimmed so the path's leading slash is not doubled; a base
            // ending in "/" and client id "a b" give
            // ".../v1/user_agents/a%20b/diagnostics/upload". A null clientId becomes "", giving
            // "user_agents//diagnostics". A null baseUrl throws here, before the try.
            var url = baseUrl.TrimEnd('/') + string.Format(UPLOAD_PATH, Uri.EscapeDataString(clientId ?? string.Empty));
            // A null cancellation source means the upload cannot be cancelled.
            var token = cancellation?.Token ?? CancellationToken.None;

            try
            {
                _logger.Info($"Uploading diagnostics file '{filePath}' to '{url}' ...");

                // The multipart body is written by hand so that Progress follows the bytes sent
                // (WebClient raises no upload progress under Mono).
                var boundary = "----" + Guid.NewGuid().ToString("N");
                // Only the file's name, not its folder, goes into the part header; the blank line
                // at its end separates the headers from the zip bytes.
                var head = Encoding.UTF8.GetBytes($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{Path.GetFileName(filePath)}\"\r\nContent-Type: application/zip\r\n\r\n");
                // The leading CRLF ends the file data, and the trailing "--" marks the last
                // boundary.
                var tail = Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // With buffering off the body is streamed as written, so ContentLength must be set
                // before the request stream is opened.
                request.AllowWriteStreamBuffering = false;

                using (var file = File.OpenRead(filePath))
                using (token.Register(request.Abort))
                {
                    // This must equal the exact byte count written below (head + file + tail), or
                    // the request fails.
                    request.ContentLength = head.Length + file.Length + tail.Length;
                    using (var body = await request.GetRequestStreamAsync())
                    {
                        await body.WriteAsync(head, 0, head.Length, token);
                        var buffer = new byte[BUFFER_SIZE];
                        long sent = 0;
                        int read, percentage = -1;
                        // An empty file ends the loop at once: no progress is raised and the
                        // division below is never reached.
                        while ((read = await file.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await body.WriteAsync(buffer, 0, read, token);
                            sent += read;
                            // For a 1,000,000-byte file, after two 65,536-byte reads sent is
                            // 131,072, which gives 13.
                            var reached = (int)(sent * 100 / file.Length);
                            // Because percentage starts at -1, the first chunk always reports;
                            // after that an event fires only when the integer percentage changes.
                            if (reached == percentage) continue;
                            percentage = reached;
                            Progress?.Invoke(this, new DiagnosticsUploadProgressEventArgs(percentage));
                        }
                        await body.WriteAsync(tail, 0, tail.Length, token);
                    }

                    // Awaiting the response is what confirms the upload; an error status throws
                    // WebException and is handled as a failure below.
                    using (await request.GetResponseAsync())
                    {
                    }
                }

                _logger.Info("Diagnostics file uploaded");
                Completed?.Invoke(this, new DiagnosticsUploadCompletedEventArgs(filePath));
            }
            catch (Exception exception) when (token.IsCancellationRequested)
            {
                // After a cancel, any exception, including the one caused by Abort, is only
                // logged. No event is raised, so the caller simply sees the method return.
                _logger.Info("Diagnostics upload cancelled: " + exception.Message);
            }
            catch (Exception exception)
            {
                // Every other failure is turned into an Error event with an "Upload failed: "
                // prefix rather than being rethrown.
                _logger.Error("Diagnostics upload failed: " + exception.Message);
                Error?.Invoke(this, new DiagnosticsUploadErrorEventArgs("Upload failed: " + exception.Message, exception));
            }
        }
    }
}
