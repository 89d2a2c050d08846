/*
 * Registration body: the network key, serialized as secret_key, plus the agent details under
 * user_agent.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class RegisterClientRequest : IApiRequest
    {
        [JsonProperty("secret_key")]
        public string NetworkKey { get; set; }

        [JsonProperty("user_agent")]
        public UserAgentRequest UserAgent { get; set; }
    }
}
