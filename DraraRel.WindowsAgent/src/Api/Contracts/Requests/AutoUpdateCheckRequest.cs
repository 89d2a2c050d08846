/*
 * Empty request body for the auto update check, whose client id travels in the URL path.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class AutoUpdateCheckRequest : IApiRequest
    {
    }
}
