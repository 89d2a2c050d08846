/*
 * Reads the body of a failed HTTP response as UTF-8 text and deserializes it into the requested
 * type, returning default(T) if any step fails. ApiAgent uses this for 422 replies.
 */
using DraraRel.WindowsAgent.Common.Serialization;
using log4net;
using System;
using System.Net;
using System.Text;

namespace DraraRel.WindowsAgent.Api.ErrorHandlers
{
    public class ApiErrorHandler : IApiErrorHandler
    {
        private readonly ILog _logger;
        private readonly IJsonSerializer _jsonSerializer;

        public ApiErrorHandler(ILog logger, IJsonSerializer jsonSerializer)
        {
            _logger = logger;
            _jsonSerializer = jsonSerializer;
        }

        public T ExtractResponse<T>(WebException exception)
        {
            var response = default(T);
            try
            {
                // The cast or the stream read throws when the exception carries no HTTP response;
                // the catch below turns that into the default result and logs it only at debug
                // level.
                using (var stream = ((HttpWebResponse)exception.Response).GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                {
                    response = _jsonSerializer.Deserialize<T>(reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Extract response from Web exception", ex);
            }

            return response;
        }
    }
}
