/*
 * Declares the generic transport that sends requests to an endpoint and returns the reply typed as
 * T.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Api
{
    public interface IApiRequestor
    {
        Task<T> PerformPostApiRequestAsync<T>(string endpoint, IApiRequest request);
        
        Task<T> PerformGetApiRequestAsync<T>(string endpoint);
        
        /// <summary>
        /// General form, taking the HTTP method name as a string.
        /// </summary>
        Task<T> PerformApiRequestAsync<T>(string endpoint, string method, IApiRequest request);
    }
}
