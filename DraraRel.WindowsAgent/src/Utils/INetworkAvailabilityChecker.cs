/*
 * Asynchronously reports, as a Task<bool>, whether the network is available.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public interface INetworkAvailabilityChecker
    {
        Task<bool> Available();
    }
}
