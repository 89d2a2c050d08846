using System.Net;

namespace DraraRel.WindowsAgent.Api.ErrorHandlers
{
    /// <summary>
    /// Used when a non-success HTTP status still carries a JSON body worth reading.
    /// </summary>
    public interface IApiErrorHandler
    {
        /// <summary>
        ///  Try to extract a json response from the WebExceptions's payload
        ///  it may or may not include a 'returnCode' property depending 
        ///  on the response contract
        /// </summary>
        T ExtractResponse<T>(WebException exception);
    }
}
