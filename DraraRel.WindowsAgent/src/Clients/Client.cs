/*
 * Keeps the agent's identity in the Windows registry and uses it to call the API agent for
 * registration, reactivation, heartbeats, boot and login sync, update checks and diagnostics
 * status. Most calls read ClientId from the registry each time instead of caching it, so a value
 * rewritten elsewhere is seen at once. The sync calls write organization data from the server back
 * into the registry. Update and diagnostics files are fetched in the same order: download a
 * PGP-signed checksum file, verify its signature, download the payload, then compare its SHA256
 * checksum with the first token of the signed message.
 */
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using log4net;
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Security;
using DraraRel.WindowsAgent.Windows;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.Clients
{
    public class Client : IClient
    {
        private readonly ILog _logger;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IFileManager _fileManager;
        private readonly IApiAgent _apiAgent;
        private readonly IPgpEncryptor _pgpEncryptor;
        private readonly IManagementInstrumentation _managementInstrumentation;

        public Client(ILog logger, IWindowsRegistry windowsRegistry,
            IFileManager fileManager, IApiAgent apiAgent,
            IPgpEncryptor pgpEncryptor, IManagementInstrumentation managementInstrumentation)
        {
            _logger = logger;
            _windowsRegistry = windowsRegistry;
            _fileManager = fileManager;
            _apiAgent = apiAgent;
            _pgpEncryptor = pgpEncryptor;
            _managementInstrumentation = managementInstrumentation;
        }

        /// <summary>
        /// Setup counts as valid as soon as any network key is stored; its content is not checked
        /// here.
        /// </summary>
        public bool IsValidSetup => _windowsRegistry.GetKeyValue(WindowsRegistryKey.NetworkKey, false).IsNotEmpty();

        public bool IsRegistered
        {
            get
            {
                // A client id that is missing or does not parse as a GUID makes the client count
                // as unregistered, whatever the Registered flag says.
                if (!IsClientValid) return false;

                var isRegistered = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Registered, false);
                if (isRegistered.IsEmpty() || isRegistered == ClientRegistrationState.NotRegistered)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// With a valid client id this is the exact opposite of IsRegistered, and with an invalid
        /// or empty id both return false. So a stored GUID with an empty or NotRegistered flag
        /// calls for reactivation, while a missing id leads to a fresh registration.
        /// </summary>
        public bool IsReactivationNeeded
        {
            get
            {
                if (!IsClientValid) return false;

                var isRegistered = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Registered, false);
                if (isRegistered.IsNotEmpty() && isRegistered != ClientRegistrationState.NotRegistered)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsClientValid
        {
            get
            {
                var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
                // Only a non-empty value reaches Guid.TryParse, which accepts its usual GUID
                // formats, such as with or without braces or hyphens.
                return clientId.IsNotEmpty() && Guid.TryParse(clientId, out _);
            }
        }

        public string ClientId => _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);

        public async Task<ValidateClientResponse> ValidateRegistrationAsync()
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            return await _apiAgent.ValidateClientAsync(clientId);
        }

        /// <summary>
        /// Network key, tags and hostname are passed on exactly as stored, possibly empty, together
        /// with the OS caption.
        /// </summary>
        public async Task<RegisterClientResponse> RegisterAsync(bool gdpr, string machineId)
        {
            var networkKey = _windowsRegistry.GetKeyValue(WindowsRegistryKey.NetworkKey, false);
            var tags = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Tags, false);
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname, false);
            var osCaption = _managementInstrumentation.GetOsCaption();

            return await _apiAgent.RegisterClientAsync(machineId, networkKey, tags, osCaption, hostname, gdpr);
        }

        public async Task<ReactivateClientResponse> ReactivateAsync()
        {
            var networkKey = _windowsRegistry.GetKeyValue(WindowsRegistryKey.NetworkKey, false);
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);

            return await _apiAgent.ReactivateClientAsync(networkKey, clientId);
        }

        public async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync()
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            return await _apiAgent.GetAutoUpdateCheckAsync(clientId);
        }

        public async Task<HeartbeatResponse> SendHeartbeatAsync()
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            return await _apiAgent.SendHeartbeatAsync(clientId);
        }

        /// <summary>
        /// There are three outcomes. It returns null when no update info is given or no update is
        /// required. It returns the path of a verified .msi in the temp folder on success. It
        /// returns an empty string on any failure, including exceptions, which are logged instead
        /// of thrown.
        /// </summary>
        public async Task<string> DownloadAndVerifyUpdateFileAsync(AutoUpdateCheckResponse updateInfo)
        {
            if (updateInfo is not { IsUpdateRequired: true }) return null;

            var result = string.Empty;

            try
            {
                // A fresh GUID file name keeps each attempt from reusing an earlier file. The
                // signed checksum file is expected at the update URL with .sha256sum.asc appended.
                var filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.msi");
                var checksumFileUrl = $"{updateInfo.Url}.sha256sum.asc";
                var checksumFilePath = $"{filePath}.sha256sum.asc";

                if (!await DownloadChecksumFile(checksumFileUrl, checksumFilePath))
                {
                    return result;
                }

                var pgpMessage = await _pgpEncryptor.VerifyFileAndGetMessage(checksumFilePath);

                // The checksum file is removed right after its message is read and before the
                // payload is downloaded, so afterwards only the .msi stays in temp.
                if (await _fileManager.ExistsAsync(checksumFilePath))
                {
                    await _fileManager.DeleteFileAsync(checksumFilePath);
                }

                if (pgpMessage.IsEmpty())
                {
                    _logger.Info("Invalid PGP signed message on file '" + checksumFilePath + "'");
                    return result;
                }

                var isDownloaded = await DownloadFile(updateInfo.Url, filePath);
                if (!isDownloaded)
                {
                    return result;
                }

                // The expected hash is the first space-separated token of the signed text. For a
                // line of the form hash, space, file name, only the hash is kept, and two
                // separating spaces still leave the hash first.
                var checksumVerified = await VerifyChecksum(filePath, pgpMessage.Trim().Split(' ')[0]);

                result = checksumVerified ? filePath : result;
            }
            catch (Exception exception)
            {
                _logger.Error("Error while downloading and verifying update file", exception);
            }

            return result;
        }

        /// <summary>
        /// Downloads into temp, verifies, copies to the application base directory and then deletes
        /// the temp copy. It returns the temp path on success, even though that file has been
        /// deleted, and an empty string otherwise, also when the copy fails.
        /// </summary>
        public async Task<string> DownloadAndVerifyDiagnosticsFileAsync(string url, string fileName)
        {
            var result = string.Empty;

            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // The temp copy keeps the caller's file name, so the checksum file lands beside it
                // as that name plus .sha256sum.asc.
                var tempFilePath = Path.Combine(Path.GetTempPath(), fileName);
                result = await DownloadAndVerifyFileAsync(url, tempFilePath);
                
                if (result.IsNotEmpty())
                {
                    // The verified file is copied next to the application under the same name
                    // before the temp copy is removed.
                    var destinationFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, fileName);
                    await _fileManager.CopyAsync(result, destinationFile);
                    
                    if (await _fileManager.ExistsAsync(result))
                    {
                        await _fileManager.DeleteFileAsync(result);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception, the copy and delete steps included, clears the result, so every
                // failure returns an empty string. A 404 from the server is logged at info level,
                // and exceptions that are not web errors are logged as errors.
                result = string.Empty;
                if (exception is WebException webException)
                {
                    if (webException.Response is HttpWebResponse { StatusCode: HttpStatusCode.NotFound })
                    {
                        _logger.Info("Diagnostics file not found at '" + url + "'");
                    }
                }
                else
                {
                    _logger.Error("Error while downloading and verifying diagnostics file. " + exception.Message);
                } 
            }

            return result;
        }

        /// <summary>
        /// A non-empty administrator value in IgnoreVpnInterfaces overrides the server value.
        /// Otherwise the value last stored by SendApiBootSync is used, and both are converted with
        /// TryTo&lt;bool&gt;.
        /// </summary>
        private bool GetReportingLegacyVpnValue()
        {
            var ignoreVpnInterfacesServerValue =
                _windowsRegistry.GetKeyValue(WindowsRegistryKey.IgnoreVpnInterfacesServerValue, false).TryTo<bool>();
            var ignoreVpnInterfacesAdmin = _windowsRegistry.GetKeyValue(WindowsRegistryKey.IgnoreVpnInterfaces, false);
            return ignoreVpnInterfacesAdmin.IsNotEmpty()
                ? ignoreVpnInterfacesAdmin.TryTo<bool>()
                : ignoreVpnInterfacesServerValue;
        }

        /// <summary>
        /// Follows the same sequence as the update path, but has no try block, so exceptions reach
        /// DownloadAndVerifyDiagnosticsFileAsync. It also does not delete the checksum file.
        /// </summary>
        private async Task<string> DownloadAndVerifyFileAsync(string url, string filePath)
        {
            var result = string.Empty;

            var checksumFileUrl = $"{url}.sha256sum.asc";
            var checksumFilePath = $"{filePath}.sha256sum.asc";

            if (!await DownloadChecksumFile(checksumFileUrl, checksumFilePath))
            {
                return result;
            }

            var pgpMessage = await _pgpEncryptor.VerifyFileAndGetMessage(checksumFilePath);
            if (pgpMessage.IsEmpty())
            {
                _logger.Info("Invalid PGP signed message on file '" + checksumFilePath + "'");
                return result;
            }

            var isDownloaded = await DownloadFile(url, filePath);
            if (!isDownloaded) return result;

            return await VerifyChecksum(filePath, pgpMessage.Trim().Split(' ')[0]) ? filePath : result;
        }

        /// <summary>
        /// Success is judged only by whether the file exists after DownloadAsync returns; an
        /// exception from the download propagates to the caller.
        /// </summary>
        private async Task<bool> DownloadChecksumFile(string fileUrl, string filePath) 
        {
            _logger.Info("Downloading checksum file from '" + fileUrl + "' ...");

            await _fileManager.DownloadAsync(fileUrl, filePath);

            _logger.Info("Checksum file downloaded at '" + filePath + "'");

            if (!await _fileManager.ExistsAsync(filePath))
            {
                _logger.Info("Can not access checksum file at '" + filePath + "'");
                return false;
            }

            return true;
        }

        private async Task<bool> DownloadFile(string fileUrl, string filePath) 
        {
            _logger.Info("Downloading file '" + filePath + "' from '" + fileUrl + "' ...");

            await _fileManager.DownloadAsync(fileUrl, filePath);

            _logger.Info("File downloaded at '" + filePath + "'");

            if (!await _fileManager.ExistsAsync(filePath))
            {
                _logger.Info("Can not access downloaded file at '" + filePath + "'");
                return false;
            }

            return true;
        }

        private async Task<bool> VerifyChecksum(string filePath, string pgpMessage)
        {   
            _logger.Info("Verifying file '" + filePath + "' SHA256 checksum ...");

            string downloadedFileChecksum = await _fileManager.ChecksumAsync(filePath);
            // Splitting again changes nothing when the caller already passed a single token. The
            // == comparison is ordinal and case-sensitive, so both checksums must use the same
            // letter case.
            string expectedChecksum = pgpMessage.Trim().Split(' ')[0];
            bool checksumVerified = downloadedFileChecksum == expectedChecksum;

            if (checksumVerified)
            {
                _logger.Info("File SHA256 checksum OK");
            }
            else
            {
                _logger.Info("File SHA256 checksum error, expected: " + expectedChecksum + ", obtained: " + downloadedFileChecksum);
            }

            return checksumVerified;
        }

        /// <summary>
        /// Returns null when the sync fails or returns nothing; otherwise it stores organization
        /// data and returns the server's GDPR value.
        /// </summary>
        public async Task<bool?> SendApiBootSync(bool gdpr, string machineId)
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            var hostname = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Hostname, false);
            var ignoreVpnInterfaces = GetReportingLegacyVpnValue();
            var osCaption = _managementInstrumentation.GetOsCaption();
            var sync = await _apiAgent.SendApiBootSyncAsync(clientId, hostname, gdpr, ignoreVpnInterfaces, machineId, osCaption);

            if (sync is not { Success: true })
            {
                return null;
            }

            // An empty LegacyVPN leaves the previously stored server value in place for
            // GetReportingLegacyVpnValue.
            if (sync.LegacyVPN.IsNotEmpty())
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.IgnoreVpnInterfacesServerValue, sync.LegacyVPN);
            }

            _windowsRegistry.SetKeyValue(WindowsRegistryKey.OrganizationId, sync.OrganizationId);
            // The organization seed is stored under the secrets base path, unlike the other
            // values, which use the default key location.
            _windowsRegistry.SetKeyValue(_windowsRegistry.RegistrySecretsBasePath, WindowsRegistryKey.OrganizationSeed,
                sync.OrganizationSeed);

            return sync.Gdpr;
        }

        /// <summary>
        /// A null user returns null without calling the API. A failed or empty sync also returns
        /// null and leaves the registry unchanged.
        /// </summary>
        public async Task<int?> SendApiLoginSync(Win32UserAccount userInfo)
        {
            if (userInfo == null)
            {
                return null;
            }

            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            var sync = await _apiAgent.SendApiLoginSyncAsync(clientId, userInfo);

            if (sync is { Success: true })
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.OrganizationId, sync.OrganizationId);
                return sync.UserId;
            }

            return null;
        }

        public async Task<RemoteDiagnosticsStatusResponse> SendRemoteDiagnosticsStatusAsync(int reportId, string status, string errorMessage)
        {
            var clientId = _windowsRegistry.GetKeyValue(WindowsRegistryKey.ClientId, false);
            return await _apiAgent.SendRemoteDiagnosticsStatusAsync(clientId, status, reportId, errorMessage);
        }
    }
}
