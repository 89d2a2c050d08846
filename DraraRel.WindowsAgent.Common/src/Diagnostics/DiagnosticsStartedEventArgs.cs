namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsStartedEventArgs : DiagnosticsEventArgs
    {
        /// <summary>
        /// Raised once per run, before any work; it carries only the run's report id.
        /// </summary>
        public DiagnosticsStartedEventArgs(int? reportId) : base(reportId)
        {
        }
    }
}
