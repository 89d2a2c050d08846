/*
 * Declares a start/stop diagnostics downloader whose work method has a timer Elapsed handler
 * signature.
 */
using System;
using System.Timers;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public interface IDiagnosticsDownloader : IDisposable
    {
        void Stop();
        void Start();
        void DownloadDiagnosticsFile(object sender, ElapsedEventArgs e);
    }
}
