/*
 * Carries a user-facing message and the exception behind it, for the uploader's Error event.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsUploadErrorEventArgs : EventArgs
    {
        public DiagnosticsUploadErrorEventArgs(string message, Exception error)
        {
            Message = message;
            Error = error;
        }

        public string Message { get; }
        public Exception Error { get; }
    }
}
