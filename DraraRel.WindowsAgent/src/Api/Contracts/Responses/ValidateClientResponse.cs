/*
 * Validation reply; after a successful call, ApiAgent copies IsValid into Success, so callers see
 * an invalid client as unsuccessful.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class ValidateClientResponse : ApiResponse
    {
        /// <summary>
        /// An absent or null valid reads as false, so a reply without it counts as invalid.
        /// </summary>
        [JsonProperty("valid", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsValid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("diagnostics_sharing_enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool DiagnosticsSharingEnabled { get; set; }

        [JsonProperty("remote_diagnostics_enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool RemoteDiagnosticsEnabled { get; set; }

        /// <summary>
        /// Stays null when the server omits the pin or sends null.
        /// </summary>
        [JsonProperty("uninstall_pin", NullValueHandling = NullValueHandling.Ignore)]
        public string UPIN { get; set; }

        [JsonProperty("clear_registry", NullValueHandling = NullValueHandling.Ignore)]
        public bool UninstallCleanReg { get; set; }
    }
}
