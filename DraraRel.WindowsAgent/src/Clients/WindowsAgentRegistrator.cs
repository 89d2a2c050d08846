/*
 * Drives the agent's startup registration against the API, retrying with a growing delay until the
 * server gives a definite answer. Register picks reactivation, fresh registration or validation
 * from the client's registry state and blocks on the async call. It then hands the result to
 * HandleRegistrationResponse, which writes identity data to the registry and maps the result to a
 * return code. Those writes change what the client reports on the next pass, so one loop can move
 * from reactivation to registration. Validate repeats only the validation step.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using log4net;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Utils;
using IConfiguration = DraraRel.WindowsAgent.Configurations.IConfiguration;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Clients
{
    public class WindowsAgentRegistrator : IWindowsAgentRegistrator
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        private readonly IClient _client;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly INetworkAvailabilityChecker _networkAvailabilityChecker;

        public WindowsAgentRegistrator(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IDnsSettingsManager dnsSettingsManager, IClient client,
            INetworkRoutesProvider networkRoutesProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsSettingsManager = dnsSettingsManager;
            _client = client;
            _networkRoutesProvider = networkRoutesProvider;
        }

        /// <summary>
        /// Must be set before Register reaches the registration or boot sync branches, which read
        /// Gdpr and MachineId from it.
        /// </summary>
        public IWindowsAgent WindowsAgent { get; set; }

        public Response Register()
        {
            Response response = new Response();

            // The counter starts at 1, so the first failed attempt waits one full
            // DelayBetweenApiRequests interval.
            var retryCounter = 1;
            var retry = true;

            do
            {
                var delay = CalculateBackoffDelay(retryCounter);

                // For one unchanged registry state, IsReactivationNeeded and IsRegistered are
                // never both true. Reactivation is tried first, then registration when the client
                // is not registered, then validation.
                if (_client.IsReactivationNeeded)
                {
                    _logger.Info("Reactivating client ...");
                    // Task.Run moves the async call onto the thread pool, so blocking on Result
                    // here does not wait on the caller's synchronization context.
                    response = HandleRegistrationResponse(Task.Run(async () => await _client.ReactivateAsync()).Result);
                }
                else if (!_client.IsRegistered)
                {
                    _logger.Info("Auto registering client ...");
                    response = HandleRegistrationResponse(Task.Run(async () =>
                        await _client.RegisterAsync(WindowsAgent.Gdpr, WindowsAgent.MachineId)).Result);
                }
                else if (_client.IsRegistered)
                {
                    _logger.Info("Client already registered. Sending Boot Sync and Validating it...");
                    // The boot sync is started without waiting, so it runs alongside validation
                    // and this method does not use its result.
                    Task.Run(async () =>
                        await _client.SendApiBootSync(WindowsAgent.Gdpr, WindowsAgent.MachineId));
                    response =
                        HandleRegistrationResponse(Task.Run(async () => await _client.ValidateRegistrationAsync())
                            .Result);
                }

                // HandleRegistrationResponse returns only SUCCESS, INVALID, EXCEPTION or RETRY, so
                // the loop ends only on SUCCESS or EXCEPTION. INVALID and RETRY repeat with no
                // attempt limit. After an INVALID reactivation the client id is cleared, so the
                // next pass takes the registration branch.
                if (response.ReturnCode == ReturnCode.INVALID || response.ReturnCode == ReturnCode.RETRY)
                {
                    _logger.Warn(
                        $"Error while trying to activate client, retrying in {delay}: {response.Message}");
                    retryCounter++;
                    Thread.Sleep(delay);
                }
                else if (response.ReturnCode == ReturnCode.EXCEPTION || response.ReturnCode == ReturnCode.NONE)
                {
                    _logger.Error("Error while trying to activate client: " + response.Message);
                    retry = false;
                }
                else if (response.ReturnCode == ReturnCode.SUCCESS)
                {
                    _logger.Info("Client registration successful.");
                    retry = false;
                }
            } while (retry);

            return response;
        }

        public ValidateClientResponse Validate()
        {
            Response response = new Response();

            var retryCounter = 1;
            var retry = true;

            ValidateClientResponse validateResponse = new ValidateClientResponse();
            do
            {
                var delay = CalculateBackoffDelay(retryCounter);
                _logger.Info("Client already registered. Validating it...");
                validateResponse =
                    Task.Run(async () => await _client.ValidateRegistrationAsync()).Result;
                response = HandleRegistrationResponse(validateResponse);


                if (response.ReturnCode == ReturnCode.INVALID || response.ReturnCode == ReturnCode.RETRY)
                {
                    _logger.Warn(
                        $"Error while trying to validate client, retrying in {delay}: {response.Message}");
                    retryCounter++;
                    Thread.Sleep(delay);
                }
                else if (response.ReturnCode == ReturnCode.EXCEPTION || response.ReturnCode == ReturnCode.NONE)
                {
                    _logger.Error("Error while trying to validate client: " + response.Message);
                    retry = false;
                }
                else if (response.ReturnCode == ReturnCode.SUCCESS)
                {
                    _logger.Info("Client registration succeeded.");
                    retry = false;
                }
            } while (retry);

            // Returns the last raw validation response, so the caller can read IsValid and the
            // server data instead of only a return code.
            return validateResponse;
        }

        /// <summary>
        /// The delay grows linearly and is capped at 120 seconds. For example,
        /// with DelayBetweenApiRequests 15, attempt 3 waits 45 s and attempt 9 or later waits 120
        /// s.
        /// </summary>
        private TimeSpan CalculateBackoffDelay(int retryCount)
        {
            return TimeSpan.FromSeconds(Math.Min(_configuration.DelayBetweenApiRequests * retryCount, 120));
        }

        /// <summary>
        /// On success, reactivation and registration responses also store the organization id and
        /// seed in the registry. A registration response additionally stores the new client id, and
        /// every successful response marks the client Registered.
        /// </summary>
        private Response HandleRegistrationResponse(ApiResponse response)
        {
            if (response.Success)
            {
                if (response is not ValidateClientResponse)
                {
                    if (response is RegisterClientResponse registerClientResponse)
                    {
                        _windowsRegistry.SetKeyValue(WindowsRegistryKey.ClientId, registerClientResponse.ClientId);
                    }

                    _windowsRegistry.SetKeyValue(WindowsRegistryKey.OrganizationId, response.OrganizationId);
                    _windowsRegistry.SetKeyValue(_windowsRegistry.RegistrySecretsBasePath, WindowsRegistryKey.OrganizationSeed, response.OrganizationSeed);
                }

                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Registered, ClientRegistrationState.Registered);

                return new Response(ReturnCode.SUCCESS, "Client registration succeeded");
            }

            // A reactivation rejected as invalid resets the identity so that the next attempt
            // registers from scratch.
            if (response is ReactivateClientResponse { Invalid: true })
            {
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.ClientId, string.Empty);
                _windowsRegistry.SetKeyValue(WindowsRegistryKey.Registered, ClientRegistrationState.NotRegistered);

                return new Response(ReturnCode.INVALID, "Invalid secret key for reactivation. Will attempt activation");
            }

            // A validation that succeeded as a call but reports the id as invalid is final:
            // EXCEPTION stops both retry loops.
            if (response is ValidateClientResponse validateClientResponse && response.ErrorCode == ReturnCode.SUCCESS && !validateClientResponse.IsValid)
            {
                return new Response(ReturnCode.EXCEPTION,
                    "Invalid client id present. Please verify settings or contact support.");
            }

            // Every other failure becomes RETRY. Its message is the server's error list joined
            // with commas, with a fixed hint in front only when the server's error code is
            // EXCEPTION.
            var responseTrace = response.Errors.IsNotEmpty() ? "Trace: " + string.Join(", ", response.Errors) : string.Empty;
            var logMessage = responseTrace;
            if (response.ErrorCode == ReturnCode.EXCEPTION)
            {
                logMessage = response.ErrorCode + ": Can not validate client, please verify settings or contact support." + responseTrace;
            }

            return new Response(ReturnCode.RETRY, logMessage);
        }
    }
}
