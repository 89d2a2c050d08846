/*
 * Adds cancellation and timeouts to WebClient's task-based string download and upload. The timeout
 * wrappers create a token source that cancels after the given span, or five seconds by default,
 * and pass its token to the token overloads. Those overloads register WebClient.CancelAsync on the
 * token for the duration of the request, so a timeout aborts the pending call and surfaces as an
 * exception from the await.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class WebClientExtensions
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

        public static async Task<string> DownloadStringTaskWithTimeoutAsync(this WebClient webClient, string address,
            TimeSpan? timeout = null)
        {
            // Disposed only after the awaited request finishes, so the cancel timer covers the
            // whole call.
            using var cancellationTokenSource = new CancellationTokenSource();

            // A null timeout uses DefaultTimeout; TimeSpan.FromSeconds(10) allows ten seconds
            // instead of five.
            cancellationTokenSource.CancelAfter(timeout ?? DefaultTimeout);

            return await webClient.DownloadStringTaskAsync(address, cancellationTokenSource.Token);
        }

        public static async Task<string> UploadStringTaskWithTimeoutAsync(this WebClient webClient, string address,
            string method, string data, TimeSpan? timeout = null)
        {
            using var cancellationTokenSource = new CancellationTokenSource();

            cancellationTokenSource.CancelAfter(timeout ?? DefaultTimeout);

            return await webClient.UploadStringTaskAsync(address, method, data, cancellationTokenSource.Token);
        }

        public static async Task<string> DownloadStringTaskAsync(this WebClient webClient, string address,
            CancellationToken cancellationToken)
        {
            // The registration is disposed after the await, so a later cancel no longer touches
            // this WebClient.
            using (cancellationToken.Register(webClient.CancelAsync))
            {
                // Resolves to WebClient's own single-argument method, not back into this
                // extension.
                return await webClient.DownloadStringTaskAsync(address);
            }
        }

        public static async Task<string> UploadStringTaskAsync(this WebClient webClient, string address, string method,
            string data, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(webClient.CancelAsync))
            {
                // Instance method wins overload resolution here too, so this does not recurse.
                return await webClient.UploadStringTaskAsync(address, method, data);
            }
        }
    }
}
