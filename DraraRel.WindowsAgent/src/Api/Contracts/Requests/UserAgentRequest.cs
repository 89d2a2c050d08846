/*
 * Agent and host description shared by the boot sync and registration bodies, with each property
 * mapped to a snake_case JSON key.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class UserAgentRequest : IApiRequest
    {
        [JsonProperty("agent_type")]
        public string AgentType { get; set; }

        [JsonProperty("agent_version")]
        public string AgentVersion { get; set; }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [JsonProperty("os_name")]
        public string OsName { get; set; }

        [JsonProperty("white_label")]
        public bool WhiteLabel { get; set; }

        [JsonProperty("architecture")]
        public string Architecture { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }

        /// <summary>
        /// The server matches this JSON name literally, so changing its spelling changes the field
        /// sent on the wire.
        /// </summary>
        [JsonProperty("reporting_is_legacy_vpn_compatability")]
        public bool LegacyVpn { get; set; }
    }
}
