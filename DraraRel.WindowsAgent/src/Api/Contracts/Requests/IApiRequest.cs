namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    /// <summary>
    /// Marks a request body that the API requestor serializes as JSON.
    /// </summary>
    public interface IApiRequest
    {
    }
}
