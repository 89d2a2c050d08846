/*
 * Sends the agent's calls to the API. Most public methods build a body with the request builder,
 * send it through the requestor to a versioned path, log, and return a typed reply; the heartbeat
 * sends a GET with no body. Failures are handled in three ways. Validate, register and reactivate
 * catch WebException and turn it into a reply carrying Errors and an ErrorCode through
 * HandleWebException. Boot sync, login sync, auto update check and heartbeat catch any exception
 * and return a fresh default reply, while the diagnostics status call catches WebException and
 * returns its pre-built empty reply. The class holds no state beyond its injected collaborators.
 */
using DraraRel.WindowsAgent.Api.Builders;
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Api.ErrorHandlers;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using log4net;
using System;
using System.Net;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Api
{
    public class ApiAgent : IApiAgent
    {
        private readonly ILog _logger;
        private readonly IApiRequestBuilder _apiRequestBuilder;
        private readonly IApiErrorHandler _apiErrorHandler;
        /// <summary>
        /// Performs the HTTP exchange and returns the parsed reply; every endpoint call below goes
        /// through it.
        /// </summary>
        private readonly IApiRequestor _apiRequestor;

        public ApiAgent(
            ILog logger,
            IApiRequestBuilder apiRequestBuilder,
            IApiErrorHandler apiErrorHandler,
            IApiRequestor apiRequestor
            )
        {
            _logger = logger;
            _apiRequestBuilder = apiRequestBuilder;
            _apiErrorHandler = apiErrorHandler;
            _apiRequestor = apiRequestor;
        }

        public async Task<ValidateClientResponse> ValidateClientAsync(string clientId)
        {
            ValidateClientResponse response = null;
            // Only WebException is caught below; any other exception propagates to the caller.
            try
            {
                _logger.Info("Sending validate client data to API ...");

                var request = _apiRequestBuilder.BuildValidateClientRequest(clientId);

                response = await _apiRequestor.PerformPostApiRequestAsync<ValidateClientResponse>("/v1/user_agents/validate", request);

                _logger.Info("Validate client data sent");

                // The server's valid flag overrides success, so a reply with success true but
                // valid false reads as unsuccessful.
                response.Success = response.IsValid;
            }
            catch (WebException ex)
            {
                // Example: a 404 yields Errors ["Invalid site secret key"] with ErrorCode RETRY,
                // and a connection failure with no HTTP reply also yields RETRY.
                response = HandleWebException<ValidateClientResponse>(ex);
            }

            return response;
        }

        /// <summary>
        /// The client id goes only into the URL; the body carries the machine id, hostname, the two
        /// flags and the OS caption.
        /// </summary>
        public async Task<SyncResponse> SendApiBootSyncAsync(string clientId, string hostname, bool gdpr, bool legacyVpn, string machineId, string osCaption)
        {
            SyncResponse response = null;
            try
            {
                _logger.Info("Sending boot sync data to API ...");

                var request = _apiRequestBuilder.BuildBootSyncRequest(machineId, hostname, gdpr, legacyVpn, osCaption);

                response = await _apiRequestor.PerformPostApiRequestAsync<SyncResponse>($"/v1/user_agents/{clientId}/sync", request);

                _logger.Info("Boot sync data sent");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller gets an empty SyncResponse
                // rather than an exception.
                _logger.Error($"Failed while sending boot sync data due to: {ex.Message}");
            }

            // The ?? also covers a null reply from the requestor, so this method never returns
            // null.
            return response ?? new SyncResponse();
        }

        public async Task<SyncResponse> SendApiLoginSyncAsync(string clientId, Win32UserAccount userInfo)
        {
            SyncResponse response = null;

            try
            {
                _logger.Info("Sending login sync data to API ...");
                // The display name falls back to the account Name when FullName is empty, the same
                // choice the request below makes.
                _logger.Debug($"Payload: UUID: {userInfo.SID}, Login: {userInfo.Caption}, Name: {(userInfo.FullName.IsNotEmpty() ? userInfo.FullName : userInfo.Name)}");

                var request = _apiRequestBuilder.BuildLoginSyncRequest(userInfo.SID, userInfo.Caption, userInfo.FullName.IsNotEmpty() ? userInfo.FullName : userInfo.Name);

                // Same endpoint as boot sync; only the body differs.
                response = await _apiRequestor.PerformPostApiRequestAsync<SyncResponse>($"/v1/user_agents/{clientId}/sync", request);

                _logger.Info("Login sync data sent");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed while sending login sync data due to: {ex.Message}");
            }

            return response ?? new SyncResponse();
        }

        public async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync(string clientId)
        {
            AutoUpdateCheckResponse response = null;

            // Guards against an empty client id, which would otherwise put an empty segment into
            // the URL path.
            if (clientId.IsEmpty())
            {
                _logger.Error("Client ID is empty, skipping auto update check...");
                // The default reply has IsUpdateRequired false and a null Url, so callers treat it
                // as no update.
                return new AutoUpdateCheckResponse();
            }

            try
            {
                _logger.Info("Querying auto update info ...");

                var request = _apiRequestBuilder.BuildAutoUpdateCheckRequest();

                response = await _apiRequestor.PerformPostApiRequestAsync<AutoUpdateCheckResponse>($"/v1/user_agents/{clientId}/auto_update_check", request);

                _logger.Info($"Auto update info obtained, update required: {response.IsUpdateRequired}, url: {(response.Url.IsNotEmpty() ? response.Url : string.Empty)}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed while querying auto update info due to: {ex.Message}");
            }

            // Also replaces a null reply with the no-update default.
            return response ?? new AutoUpdateCheckResponse();
        }

        /// <summary>
        /// WebException is mapped as in ValidateClientAsync and other exceptions propagate; on
        /// success the reply carries the client id in ClientId.
        /// </summary>
        public async Task<RegisterClientResponse> RegisterClientAsync(string machineId, string networkKey, string tags, string osCaption, string hostname, bool gdpr)
        {
            RegisterClientResponse response = null;
            try
            {
                _logger.Info("Sending register client data to API ...");

                var payload = _apiRequestBuilder.BuildRegisterClientRequest(machineId, networkKey, tags, osCaption, hostname, gdpr);

                response = await _apiRequestor.PerformPostApiRequestAsync<RegisterClientResponse>("/v1/user_agents/register", payload);

                _logger.Info("Register client data sent");
            }
            catch (WebException ex)
            {
                response = HandleWebException<RegisterClientResponse>(ex);
            }

            return response;
        }

        /// <summary>
        /// Parameters arrive as (networkKey, clientId), but the builder takes (clientId,
        /// networkKey); keep the argument order straight when editing either side.
        /// </summary>
        public async Task<ReactivateClientResponse> ReactivateClientAsync(string networkKey, string clientId)
        {
            ReactivateClientResponse response = null;
            try
            {
                _logger.Info("Sending reactivate client data to API ...");

                var request = _apiRequestBuilder.BuildReactivateClientRequest(clientId, networkKey);

                response = await _apiRequestor.PerformPostApiRequestAsync<ReactivateClientResponse>("/v1/user_agents/reactivate", request);

                _logger.Info("Reactivate client data sent");
            }
            catch (WebException ex)
            {
                response = HandleWebException<ReactivateClientResponse>(ex);
            }
            return response;
        }

        /// <summary>
        /// Any failure yields an empty HeartbeatResponse instead of an exception.
        /// </summary>
        public async Task<HeartbeatResponse> SendHeartbeatAsync(string clientId)
        {
            HeartbeatResponse response = null;

            try
            {
                _logger.Info("Sending heartbeat API call...");

                response = await _apiRequestor.PerformGetApiRequestAsync<HeartbeatResponse>($"/v1/user_agents/{clientId}/heartbeat");

                _logger.Info("Heartbeat data sent");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed while sending heartbeat due to: {ex.Message}");
            }

            return response ?? new HeartbeatResponse();
        }

        /// <summary>
        /// Maps a WebException to a reply of type T. When an HTTP response is present, its status
        /// code decides Errors and ErrorCode; otherwise the transport status does.
        /// </summary>
        private T HandleWebException<T>(WebException ex) where T : ApiResponse, new()
        {
            var response = new T();

            _logger.Error($"Failed while sending client data due to: {ex.Message}");

            // Response is null or not HTTP when no reply arrived, for example on a DNS failure or
            // a timeout, so those cases go to the status branch.
            if (ex.Response is HttpWebResponse httpResponse)
            {
                _logger.Debug($"Http Response Code: {httpResponse.StatusCode}");
                response = HandleHttpResponseError<T>(httpResponse, ex);
            }
            else
            {
                response = HandleWebExceptionStatus<T>(ex);
            }

            return response;
        }

        /// <summary>
        /// Maps status codes to fixed messages: 400, 404, 524 and 429 give RETRY, 422 gives INVALID
        /// with the server's own body, and anything else gives EXCEPTION.
        /// </summary>
        private T HandleHttpResponseError<T>(HttpWebResponse httpResponse, WebException ex) where T : ApiResponse, new()
        {
            var response = new T();
            switch (httpResponse.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    // The same message is used for validate and reactivate calls too, since all
                    // three share this mapping.
                    response.Errors = new[] { "Invalid data in registration request" };
                    response.ErrorCode = ReturnCode.RETRY;
                    break;
                case HttpStatusCode.NotFound:
                    response.Errors = new[] { "Invalid site secret key" };
                    response.ErrorCode = ReturnCode.RETRY;
                    break;
                case (HttpStatusCode)524: /* 524 => Cloudflare Request Timeout */
                    response.Errors = new[] { "Cloudflare Request Timeout" };
                    response.ErrorCode = ReturnCode.RETRY;
                    break;
                case (HttpStatusCode)429: /* Too Many Requests */
                    response.Errors = new[] { "Too Many Requests" };
                    response.ErrorCode = ReturnCode.RETRY;
                    break;
                case (HttpStatusCode)422: /* Unprocessable Content */
                    // Reads the 422 body into T so the server's errors reach the caller, and uses
                    // an empty T if reading fails. ErrorCode is set afterwards, so it is INVALID
                    // either way.
                    response = _apiErrorHandler.ExtractResponse<T>(ex) ?? new T();
                    response.ErrorCode = ReturnCode.INVALID;
                    break;
                // Example: a 500 or a 401 lands here and is reported as EXCEPTION, not RETRY.
                default:
                    response.Errors = new[] { "Unknown error" };
                    response.ErrorCode = ReturnCode.EXCEPTION;
                    break;
            }

            return response;
        }

        /// <summary>
        /// Every failure without an HTTP reply becomes RETRY; for example, a timeout gives the
        /// message "Retriable Web Exception: Timeout".
        /// </summary>
        private T HandleWebExceptionStatus<T>(WebException ex) where T : ApiResponse, new()
        {
            return new T
            {
                Errors = new[] { $"Retriable Web Exception: {ex.Status}" },
                ErrorCode = ReturnCode.RETRY
            };
        }

        /// <summary>
        /// Reports a diagnostics status with PATCH: the report id goes into the path, and the
        /// client id, status and error message go into the body.
        /// </summary>
        public async Task<RemoteDiagnosticsStatusResponse> SendRemoteDiagnosticsStatusAsync(string clientId, string status, int reportId, string errorMessage)
        {
            // Pre-built so that a WebException still returns this empty reply; other exceptions
            // propagate.
            var response = new RemoteDiagnosticsStatusResponse();

            try
            {
                _logger.Info("Sending remote diagnostics status ...");

                var request = _apiRequestBuilder.BuildRemoteDiagnosticsStatusRequest(clientId, status, errorMessage);

                response = await _apiRequestor.PerformApiRequestAsync<RemoteDiagnosticsStatusResponse>($"/v1/rc_diagnostic_reports/{reportId}", "PATCH", request);

                _logger.Info("Remote Diagnostics Status data sent");
            }
            catch (WebException ex)
            {
                _logger.Error($"Failed while sending remote diagnostics status due to: {ex.Message}");
            }

            return response;
        }
    }
}
