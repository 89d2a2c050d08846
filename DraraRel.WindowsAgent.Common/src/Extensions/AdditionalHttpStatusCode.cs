/*
 * Names HTTP status codes that the HttpStatusCode enum lacks by casting their numbers, and groups
 * them into the set treated as retriable.
 */
using System.Net;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class AdditionalHttpStatusCode
    {
        public const HttpStatusCode TooManyRequests = (HttpStatusCode)429;
        public const HttpStatusCode CloudflareTimeout = (HttpStatusCode)524;
        public const HttpStatusCode UnprocessableEntity = (HttpStatusCode)422;
        public static HttpStatusCode[] RetriableStatusCodes =
        {
            TooManyRequests,
            CloudflareTimeout,
            UnprocessableEntity
        };
    }
}
