using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Windows;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Clients
{
    /// <summary>
    /// Registration lifecycle with the cloud: register, validate, reactivate if needed, then sync.
    /// </summary>
    public interface IClient
    {
        /// <summary>
        ///  Consider only a registered but not yet validated client
        /// </summary>
        bool IsValidSetup { get; }
        
        /// <summary>
        /// Consider either if it is registered or if it was registered but has been now reactivated
        /// </summary>
        bool IsRegistered { get; }
        bool IsReactivationNeeded { get; }
        bool IsClientValid { get; }
        string ClientId { get; }
        
        Task<ValidateClientResponse> ValidateRegistrationAsync();
        Task<RegisterClientResponse> RegisterAsync(bool gdpr, string machineId);
        Task<ReactivateClientResponse> ReactivateAsync();
        Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync();
        /// <summary>
        /// Returns the local file path only after the download has been verified.
        /// </summary>
        Task<string> DownloadAndVerifyUpdateFileAsync(AutoUpdateCheckResponse updateInfo);
        /// <summary>
        /// Nullable results let callers tell a failed or skipped sync (null) apart from a real
        /// answer.
        /// </summary>
        Task<bool?> SendApiBootSync(bool gdpr, string machineId);
        Task<int?> SendApiLoginSync(Win32UserAccount userInfo);

        Task<string> DownloadAndVerifyDiagnosticsFileAsync(string url, string fileName);
        Task<RemoteDiagnosticsStatusResponse> SendRemoteDiagnosticsStatusAsync(int reportId, string status,
            string errorMessage);
        Task<HeartbeatResponse> SendHeartbeatAsync();
    }
}
