/*
 * Value type pairing a ReturnCode with a message; as a struct, its default instance has a null
 * message.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public struct Response
    {
        public Response(ReturnCode returnCode, string message)
        {
            ReturnCode = returnCode;
            Message = message;
        }

        public ReturnCode ReturnCode { get; set; }

        public string Message { get; set; }
    }
}
