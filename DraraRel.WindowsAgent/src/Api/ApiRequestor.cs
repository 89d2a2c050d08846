/*
 * Sends JSON requests to the configured API and turns each response body into a typed result. The
 * POST and GET helpers both go through PerformApiRequestAsync. That method builds the full URL by
 * appending the endpoint to ApiUrl, serializes any request body with the injected serializer and
 * deserializes the returned text into T.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using log4net;

namespace DraraRel.WindowsAgent.Api
{
    public class ApiRequestor : IApiRequestor
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IJsonSerializer _jsonSerializer;

        public ApiRequestor(ILog logger, IConfiguration configuration, IJsonSerializer jsonSerializer)
        {
            _logger = logger;
            _configuration = configuration;
            _jsonSerializer = jsonSerializer;
        }

        public async Task<T> PerformPostApiRequestAsync<T>(string endpoint, IApiRequest request)
        {
            return await PerformApiRequestAsync<T>(endpoint, "POST", request);
        }

        public async Task<T> PerformGetApiRequestAsync<T>(string endpoint)
        {
            return await PerformApiRequestAsync<T>(endpoint, "GET", null);
        }

        /// <summary>
        /// POST and PATCH send the request as a JSON body; any other method than these and GET sends
        /// nothing and deserializes an empty string.
        /// </summary>
        public async Task<T> PerformApiRequestAsync<T>(string endpoint, string method, IApiRequest request)
        {
            // Both settings are process-wide ServicePointManager state, so each call resets them
            // for every request the process makes, not only for this class.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // The callback accepts a server certificate only when the platform reports no name,
            // chain or availability errors. Any such error makes the request fail with an
            // exception instead of returning a response.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // A new WebClient is created and disposed for each request, so headers set here never
            // carry over into another call.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Encoding = Encoding.UTF8;

                var response = string.Empty;

                if (method == "POST" || method == "PATCH")
                {
                    _logger.Info("Request to " + endpoint);
                    response = await client.UploadStringTaskWithTimeoutAsync(_configuration.ApiUrl + endpoint, method,
                        _jsonSerializer.Serialize(request));
                }
                else if (method == "GET")
                {
                    _logger.Info("Request to " + endpoint);
                    response = await client.DownloadStringTaskWithTimeoutAsync(_configuration.ApiUrl + endpoint);
                }

                _logger.Info("Response from " + endpoint);

                return _jsonSerializer.Deserialize<T>(response);
            }
        }
    }
}
