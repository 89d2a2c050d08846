/*
 * Declares the factory that turns plain agent values into typed request contracts, one builder
 * method per API call.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;

namespace DraraRel.WindowsAgent.Api.Builders
{
    public interface IApiRequestBuilder
    {
        ValidateClientRequest BuildValidateClientRequest(string clientId);
        RegisterClientRequest BuildRegisterClientRequest(string machineId,
            string networkKey, string tags, string osCaption, string hostname, bool gdpr);
        BootSyncRequest BuildBootSyncRequest(string machineId, string hostname,
            bool gdpr, bool legacyVpn, string osCaption);
        LoginSyncRequest BuildLoginSyncRequest(string uuid, string login, string name);
        /// <summary>
        /// Takes no arguments, so any data in this request comes from the implementation itself.
        /// </summary>
        AutoUpdateCheckRequest BuildAutoUpdateCheckRequest();
        /// <summary>
        /// Takes clientId before networkKey, the reverse of IApiAgent.ReactivateClientAsync.
        /// </summary>
        ReactivateClientRequest BuildReactivateClientRequest(string clientId, string networkKey);
        RemoteDiagnosticsStatusRequest BuildRemoteDiagnosticsStatusRequest(string clientId, string status,
            string errorMessage);
    }
}
