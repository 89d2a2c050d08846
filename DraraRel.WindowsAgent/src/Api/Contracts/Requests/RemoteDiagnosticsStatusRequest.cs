/*
 * PATCH body for a diagnostics report, which nests the report under rc_diagnostic_report.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class RemoteDiagnosticsStatusRequest : IApiRequest
    {
        [JsonProperty("rc_diagnostic_report")]
        public RemoteDiagnosticsReportRequest Report { get; set; }
    }
}
