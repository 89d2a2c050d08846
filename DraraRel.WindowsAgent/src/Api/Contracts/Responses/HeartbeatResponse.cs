/*
 * Heartbeat reply, which adds two server timestamps and a diagnostics report id to the shared
 * ApiResponse fields, all three kept as strings as received.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class HeartbeatResponse : ApiResponse
    {
        [JsonProperty("updated_at", NullValueHandling = NullValueHandling.Ignore)]
        public string UpdatedTime { get; set; }

        [JsonProperty("diagnostic_created_at", NullValueHandling = NullValueHandling.Ignore)]
        public string DiagnosticCreatedTime { get; set; }

        [JsonProperty("diagnostic_report_id", NullValueHandling = NullValueHandling.Ignore)]
        public string DiagnosticReportId { get; set; }
    }
}
