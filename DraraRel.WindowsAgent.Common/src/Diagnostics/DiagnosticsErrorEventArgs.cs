/*
 * Describes a failed diagnostics step with a message, the state it was in, the exception raised,
 * and the optional report id held by the base.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsErrorEventArgs : DiagnosticsEventArgs
    {
        public DiagnosticsErrorEventArgs(string message, DiagnosticsState state, Exception error, int? reportId) : base(reportId)
        {
            Message = message;
            State = state;
            Error = error;
        }

        public string Message { get; }

        public DiagnosticsState State { get; }

        public Exception Error { get; }
    }
}
