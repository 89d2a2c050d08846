/*
 * Result codes stored as a short, with NONE at -1.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public enum ReturnCode : short
    {
        NONE = -1,
        SUCCESS = 0,
        /// <summary>
        /// Implicit numbering continues from SUCCESS: INVALID is 1, EXCEPTION 2, RETRY 3.
        /// </summary>
        INVALID,
        EXCEPTION,
        RETRY
    }
}
