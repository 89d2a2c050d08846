/*
 * Shared base for diagnostics event arguments that holds a report id, which may be null.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public abstract class DiagnosticsEventArgs : EventArgs
    {
        public DiagnosticsEventArgs(int? reportId)
        {
            ReportId = reportId;
        }

        public int? ReportId { get; }
    }
}
