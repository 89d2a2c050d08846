using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage of the file's bytes sent so far, 0 to 100.
        /// </summary>
        public DiagnosticsUploadProgressEventArgs(int percentage)
        {
            Percentage = percentage;
        }

        public int Percentage { get; }
    }
}
