/*
 * Empty reply type for a diagnostics status PATCH; no field of the reply is read.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class RemoteDiagnosticsStatusResponse
    {
    }
}
