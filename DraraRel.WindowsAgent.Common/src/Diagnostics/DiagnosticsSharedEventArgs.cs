namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsSharedEventArgs : DiagnosticsEventArgs
    {
        /// <summary>
        /// FileName is the path of the zip that was uploaded.
        /// </summary>
        public DiagnosticsSharedEventArgs(string fileName, int? reportId) : base(reportId)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
