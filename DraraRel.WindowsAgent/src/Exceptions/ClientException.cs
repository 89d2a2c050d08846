using System;

namespace DraraRel.WindowsAgent.Exceptions
{
    /// <summary>
    /// A failure caused by the agent's own setup rather than the network; it maps to exit code
    /// 1010 and address status "-1".
    /// </summary>
    public class ClientException : Exception
    {
        public ClientException(string message) : base(message)
        {
        }
    }
}
