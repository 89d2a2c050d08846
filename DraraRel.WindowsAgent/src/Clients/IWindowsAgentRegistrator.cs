/*
 * Declares synchronous registration and validation of the agent bound to an IWindowsAgent.
 */
using DraraRel.WindowsAgent.Api.Contracts.Responses;

namespace DraraRel.WindowsAgent.Clients
{
    public interface IWindowsAgentRegistrator
    {
        IWindowsAgent WindowsAgent { get; set; }
        Response Register();
        ValidateClientResponse Validate();
    }
}
