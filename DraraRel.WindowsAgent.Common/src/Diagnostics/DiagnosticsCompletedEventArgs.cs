/*
 * Carries the outcome of a finished diagnostics run: the output folder and file, the final status,
 * and the optional report id held by the base class.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsCompletedEventArgs : DiagnosticsEventArgs
    {
        public DiagnosticsCompletedEventArgs(string targetFolder, string targetFile, DiagnosticsStatus status, int? reportId) : base(reportId)
        {
            TargetFolder = targetFolder;
	        TargetFile = targetFile;
            Status = status;
        }

        public string TargetFolder { get; }
	    public string TargetFile { get; }
        public DiagnosticsStatus Status { get; }
    }
}
