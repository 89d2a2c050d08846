/*
 * Registration reply, which carries the client id the server returns under id.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class RegisterClientResponse : ApiResponse
    {
        [JsonProperty("id")]
        public string ClientId { get; set; }
    }
}
