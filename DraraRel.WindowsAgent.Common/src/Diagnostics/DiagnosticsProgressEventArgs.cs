/*
 * Reports the progress of a diagnostics run with a message, the current state, an integer time
 * estimate and a percentage. The optional report id is held by the base class.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsProgressEventArgs : DiagnosticsEventArgs
    {
        public DiagnosticsProgressEventArgs(string message, DiagnosticsState state, int estimateTime, int percentage, int? reportId) : base(reportId)
        {
            Message = message;
            State = state;
            EstimateTime = estimateTime;
            Percentage = percentage;
        }

        public string Message { get; }
        public DiagnosticsState State { get; }

        public int EstimateTime { get; }

        public int Percentage { get; }
    }
}
