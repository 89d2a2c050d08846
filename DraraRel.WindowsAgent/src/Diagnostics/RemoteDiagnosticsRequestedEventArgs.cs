/*
 * Event data carrying the integer id of a requested remote diagnostics report.
 */
using System;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public class RemoteDiagnosticsRequestedEventArgs : EventArgs
    {
        public int ReportId { get; }
        public RemoteDiagnosticsRequestedEventArgs(int reportId)
        {
            ReportId = reportId;
        }
    }
}
