/*
 * Carries the path of the file just sent, for the uploader's Completed event.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadCompletedEventArgs : EventArgs
    {
        public DiagnosticsUploadCompletedEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
