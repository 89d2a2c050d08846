/*
 * Base of the API replies, which ApiAgent fills either from server JSON or, on failure, from its
 * own error mapping. ErrorCode carries no JSON attribute and is set by ApiAgent's error handlers.
 * LocalDomains and the two resolver views filter on every read, so the stored lists keep whatever
 * the server sent.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Serialization.Converters;
using DraraRel.WindowsAgent.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public abstract class ApiResponse
    {
        /// <summary>
        /// NullValueHandling.Ignore keeps the default false when the server sends null, instead of
        /// failing to assign null to a bool; the same holds for the other ignored fields.
        /// </summary>
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }

        [JsonProperty("site_id", NullValueHandling = NullValueHandling.Ignore)]
        public int SiteId { get; set; }

        /// <summary>
        /// Nullable, so a JSON null stays distinct from a user id of 0.
        /// </summary>
        [JsonProperty("user_id")]
        public int? UserId { get; set; }

        [JsonProperty("gdpr", NullValueHandling = NullValueHandling.Ignore)]
        public bool Gdpr { get; set; }

        [JsonProperty("is_legacy_vpn_active")]
        public string LegacyVPN { get; set; }

        [JsonProperty("errors")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> Errors { get; set; }

        /// <summary>
        /// Set to RETRY, INVALID or EXCEPTION by ApiAgent's error mapping on a failed request; a
        /// successful reply keeps the enum's default value.
        /// </summary>
        public ReturnCode ErrorCode { get; set; }

        /// <summary>
        /// Raw list as deserialized; the getter below filters it on every read.
        /// </summary>
        private IEnumerable<string> _localDomains;

        [JsonProperty("local_domains")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> LocalDomains
        {
            // Each read lazily drops empty entries and passes the rest through CleanDomain; a null
            // list stays null.
            get
            {
                return _localDomains?.Where(o => o.IsNotEmpty()).Select(d => d.CleanDomain());
            }
            set
            {
                _localDomains = value;
            }
        }

        [JsonProperty("local_resolvers")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> LocalResolvers { get; set; }

        [JsonIgnore]
        public IEnumerable<string> LocalResolversIpV4 => LocalResolvers?.Where(o => IPAddress.TryParse(o, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetwork);

        [JsonIgnore]
        public IEnumerable<string> LocalResolversIpV6 => LocalResolvers?.Where(o => IPAddress.TryParse(o, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetworkV6);

        [JsonProperty("organization_id", NullValueHandling = NullValueHandling.Ignore)]
        public string OrganizationId { get; set; }

        /// <summary>
        /// IgnoreAndPopulate fills in the DefaultValue when the JSON omits organization_seed, and
        /// skips writing the property when its value equals that default.
        /// </summary>
        [DefaultValue("")]
        [JsonProperty("organization_seed", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate, NullValueHandling = NullValueHandling.Ignore)]
        public string OrganizationSeed { get; set; }
    }
}
