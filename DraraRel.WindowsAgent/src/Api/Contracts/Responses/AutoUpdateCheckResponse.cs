/*
 * Update check reply; it is not an ApiResponse, so failures show up only as the default: no update
 * and a null URL.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class AutoUpdateCheckResponse
    {
        [JsonProperty("update", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsUpdateRequired { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
