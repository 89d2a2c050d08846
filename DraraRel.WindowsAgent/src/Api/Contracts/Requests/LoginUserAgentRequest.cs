/*
 * User details for login sync: ApiAgent sends the account SID as the uuid, its caption as the
 * login, and the full name, or the name if that is empty.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class LoginUserAgentRequest : IApiRequest
    {
        [JsonProperty("current_user_uuid")]
        public string CurrentUserUuid { get; set; }

        [JsonProperty("current_user_login")]
        public string CurrentUserLogin { get; set; }

        [JsonProperty("current_user_name")]
        public string CurrentUserName { get; set; }
    }
}
