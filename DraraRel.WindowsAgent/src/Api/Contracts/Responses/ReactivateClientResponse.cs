/*
 * Reactivation reply; the invalid flag stays false when the server omits it or sends null.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class ReactivateClientResponse : ApiResponse
    {
        [JsonProperty("invalid", NullValueHandling = NullValueHandling.Ignore)]
        public bool Invalid { get; set; }
    }
}
