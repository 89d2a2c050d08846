/*
 * Boot and login sync reply, which adds nothing to the ApiResponse fields.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class SyncResponse : ApiResponse
    {
    }
}
