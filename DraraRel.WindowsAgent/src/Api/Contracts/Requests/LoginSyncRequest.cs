/*
 * Login sync body, which nests the signed-in user's details under user_agent.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class LoginSyncRequest : IApiRequest
    {
        [JsonProperty("user_agent")]
        public LoginUserAgentRequest UserAgent { get; set; }
    }
}
