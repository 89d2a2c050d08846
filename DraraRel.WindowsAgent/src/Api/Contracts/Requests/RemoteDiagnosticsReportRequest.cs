/*
 * Inner report of a diagnostics status update: the agent's client id as user_agent_id, a status
 * string and an error message.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class RemoteDiagnosticsReportRequest : IApiRequest
    {
        [JsonProperty("user_agent_id")]
        public string ClientId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
    }
}
