/*
 * Mutable set of settings for one diagnostics run: where output goes, the info record and its file
 * name, three on/off switches, an upload address, and an optional report id.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsRunContext
    {
        public string ClientId { get; set; }
        public string TargetFolder { get; set; }
        public string TargetFileName { get; set; }
        public string DiagnosticsFilePath { get; set; }
        public DiagnosticsInfo Info { get; set; }
        public string InfoFileName { get; set; }
        public bool ShareResult { get; set; }
        public bool CollectEventLogs { get; set; }
        public bool NotifyBackend { get; set; }
        public string UploadUrl { get; set; }
        public int? ReportId { get; set; }
    }
}
