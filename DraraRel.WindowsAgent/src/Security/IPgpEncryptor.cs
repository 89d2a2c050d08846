/*
 * Asynchronously verifies a file and returns a message string from it.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Security
{
    public interface IPgpEncryptor
    {
        Task<string> VerifyFileAndGetMessage(string file);
    }
}
