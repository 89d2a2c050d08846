/*
 * Declares the agent's asynchronous backend calls: client validation, registration and
 * reactivation, boot and login syncs, update checks, remote-diagnostics status reports and
 * heartbeats, each returning a typed response task.
 */
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Windows;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Api
{
    public interface IApiAgent
    {
        Task<ValidateClientResponse> ValidateClientAsync(string clientId);
        Task<RegisterClientResponse> RegisterClientAsync(string machineId,
            string networkKey, string tags, string osCaption, string hostname, bool gdpr);
        /// <summary>
        /// machineId comes after the flags here, while RegisterClientAsync takes it first.
        /// </summary>
        Task<SyncResponse> SendApiBootSyncAsync(string clientId, string hostName, bool gdpr,
            bool legacyVpn, string machineId, string osCaption);
        Task<SyncResponse> SendApiLoginSyncAsync(string clientId, Win32UserAccount userInfo);
        Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync(string clientId);
        
        /// <summary>
        /// Takes networkKey before clientId, unlike the other members here, which lead with
        /// clientId.
        /// </summary>
        Task<ReactivateClientResponse> ReactivateClientAsync(string networkKey, string clientId);
        Task<RemoteDiagnosticsStatusResponse> SendRemoteDiagnosticsStatusAsync(string clientId, 
            string status, int reportId, string errorMessage);

        Task<HeartbeatResponse> SendHeartbeatAsync(string clientId);
    }
}
