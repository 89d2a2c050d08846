using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Diagnostics;

/// <summary>
/// Completed, Error and Progress on the uploader use their own argument types, separate from the
/// runner's events.
/// </summary>
public delegate void DiagnosticsUploadCompletedEventHandler(object sender, DiagnosticsUploadCompletedEventArgs e);
public delegate void DiagnosticsUploadErrorEventHandler(object sender, DiagnosticsUploadErrorEventArgs e);
public delegate void DiagnosticsUploadProgressEventHandler(object sender, DiagnosticsUploadProgressEventArgs e);

/// <summary>
/// Simple contract of a diagnostics uploader.
/// </summary>
public interface IDiagnosticsUploader
{
    // Events
    event DiagnosticsUploadCompletedEventHandler? Completed;
    /// <summary>
    /// Error is nullable like the other events, so an upload failure reported only through this
    /// event goes unseen when nobody subscribes.
    /// </summary>
    event DiagnosticsUploadErrorEventHandler? Error;
    event DiagnosticsUploadProgressEventHandler? Progress;

    // Methods
    /// <summary>
    /// Simulates an upload process.
    /// </summary>
    /// <param name="data">Data to upload.</param>
    Task FakeUploadAsync(string baseUrl, byte[] data);

    /// <summary>
    /// Uploads a file asynchronously.
    /// </summary>
    /// <param name="filePath">File to upload.</param>
    Task UploadAsync(string baseUrl, string clientId, string filePath, CancellationTokenSource cancellation);
}
