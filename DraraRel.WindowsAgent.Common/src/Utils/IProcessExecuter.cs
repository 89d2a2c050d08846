using System.Diagnostics;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    /// <summary>
    /// Process executer simple caller.
    /// </summary>
    public interface IProcessExecuter
    {
        /// <summary>
        /// Executes a given process resource.
        /// </summary>
        /// <param name="startInfo">Process start information object.</param>
        /// <param name="backgroundMode">Execute process in background mode.</param>
        void Execute(ProcessStartInfo startInfo, bool backgroundMode);

        /// <summary>
        /// Executes a given process resource returning its output.
        /// </summary>
        /// <param name="startInfo">Process start information object.</param>
        /// <returns>Process output.</returns>
        Task<string> ExecuteWithOutput(ProcessStartInfo startInfo, bool standardError);
    }
}
