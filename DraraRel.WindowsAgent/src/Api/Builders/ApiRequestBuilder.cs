/*
 * Turns the arguments from ApiAgent's calls into request objects for the agent API, filling in
 * device details the callers do not pass. Version and white-label state come from the injected
 * configuration, while machine name, OS version and CPU type come from the environment provider.
 * No other state is kept, so each call builds a fresh object and the methods can be called in any
 * order.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using System;

namespace DraraRel.WindowsAgent.Api.Builders
{
    /// <summary>
    /// Builds request bodies. Register and boot sync fill the same device fields, so a change to
    /// one usually belongs in both.
    /// </summary>
    public class ApiRequestBuilder : IApiRequestBuilder
    {
        /// <summary>
        /// Supplies the agent version and the white-label flag for the device fields.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies the fallback machine name, the OS version string and whether the CPU is ARM64.
        /// </summary>
        private readonly IEnvironmentProvider _environmentProvider;

        public ApiRequestBuilder(
            IConfiguration configuration,
            IEnvironmentProvider environmentProvider
            )
        {
            _configuration = configuration;
            _environmentProvider = environmentProvider;
        }

        /// <summary>
        /// Carries only the client ID, which is sent as "id".
        /// </summary>
        public ValidateClientRequest BuildValidateClientRequest(string clientId)
        {
            // Login, auto-update and heartbeat identify the device by clientId in the URL, but
            // validation sends it in this body.
            return new ValidateClientRequest
            {
                ClientId = clientId
            };
        }

        /// <summary>
        /// machineId goes into user_agent.client_id, while networkKey is sent at the top level as
        /// the secret key.
        /// </summary>
        public RegisterClientRequest BuildRegisterClientRequest(string machineId, string networkKey, string tags, string osCaption, string hostname, bool gdpr)
        {
            // Hostname follows a fixed order: gdpr true gives null whatever was passed, otherwise
            // a non-empty hostname is used, else the environment machine name. For example, gdpr
            // false with hostname "" sends MachineName. Any CPU that is not ARM64 is reported as
            // x64. Empty tags become null rather than "", and non-empty tags are trimmed.
            return new RegisterClientRequest
            {
                NetworkKey = networkKey,
                UserAgent = new UserAgentRequest
                {
                    AgentType = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                    AgentVersion = _configuration.Version.ToString(3),
                    ClientId = machineId,
                    Hostname = gdpr ? null : (hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName),
                    OsVersion = _environmentProvider.OSVersion.ToString(),
                    OsName = osCaption.IsNotEmpty() ? osCaption : null,
                    WhiteLabel = _configuration.IsWhiteLabel,
                    Architecture = _environmentProvider.IsARM64CPU ? ArchitectureType.ARM64 : ArchitectureType.x64,
                    Tags = tags.IsNotEmpty() ? tags.Trim() : null
                }
            };
        }

        /// <summary>
        /// Mirrors registration without the key or tags, and adds the legacy VPN flag.
        /// </summary>
        public BootSyncRequest BuildBootSyncRequest(string machineId, string hostname, bool gdpr, bool legacyVpn, string osCaption)
        {
            // The same hostname, OS name and architecture rules as registration apply, so both
            // requests describe a device the same way. The legacyVpn flag is copied as given.
            return new BootSyncRequest
            {
                UserAgent = new UserAgentRequest()
                {
                    AgentType = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                    AgentVersion = _configuration.Version.ToString(3),
                    ClientId = machineId,
                    Hostname = gdpr ? null : (hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName),
                    OsVersion = _environmentProvider.OSVersion.ToString(),
                    OsName = osCaption.IsNotEmpty() ? osCaption : null,
                    WhiteLabel = _configuration.IsWhiteLabel,
                    Architecture = _environmentProvider.IsARM64CPU ? ArchitectureType.ARM64 : ArchitectureType.x64,
                    LegacyVpn = legacyVpn
                }
            };
        }

        /// <summary>
        /// All three values are passed through as given, with no defaults.
        /// </summary>
        public LoginSyncRequest BuildLoginSyncRequest(string uuid, string login, string name)
        {
            return new LoginSyncRequest
            {
                UserAgent = new LoginUserAgentRequest()
                {
                    CurrentUserUuid = uuid,
                    CurrentUserLogin = login,
                    CurrentUserName = name
                }
            };
        }

        public AutoUpdateCheckRequest BuildAutoUpdateCheckRequest()
        {
            // No fields are set here, so the check sends an empty body and depends on the clientId
            // in the URL.
            return new AutoUpdateCheckRequest();
        }

        public ReactivateClientRequest BuildReactivateClientRequest(string clientId, string networkKey)
        {
            // The argument order is clientId then networkKey, the reverse of
            // ApiAgent.ReactivateClientAsync, so callers must not swap them positionally.
            return new ReactivateClientRequest { ClientId = clientId, NetworkKey = networkKey };
        }

        public RemoteDiagnosticsStatusRequest BuildRemoteDiagnosticsStatusRequest(string clientId, string status, string errorMessage)
        {
            // The report ID is not in this body, because ApiAgent puts it in the PATCH path.
            // errorMessage is passed as given, including null.
            return new RemoteDiagnosticsStatusRequest()
            {
                Report = new RemoteDiagnosticsReportRequest()
                {
                    ClientId = clientId,
                    Status = status,
                    ErrorMessage = errorMessage,
                }
            };
        }
    }
}
