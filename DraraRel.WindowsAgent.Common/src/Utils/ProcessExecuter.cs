/*
 * Starts external processes and waits for them to exit, either on the caller's thread or queued to
 * the thread pool. It can also capture one output stream as text.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ProcessExecuter : IProcessExecuter
    {
        public void Execute(ProcessStartInfo startInfo, bool backgroundMode)
        {
            if (backgroundMode)
            {
                // Returns at once; starting the process and waiting for it both happen on a pool
                // thread.
                ThreadPool.QueueUserWorkItem(o => Execute(startInfo));
            }
            else
            {
                Execute(startInfo);
            }
        }

        private void Execute(ProcessStartInfo startInfo)
        {
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Sets the redirect flags on the caller's ProcessStartInfo, and they stay changed after
        /// the call. Only one stream is redirected, chosen by standardError.
        /// </summary>
        public async Task<string> ExecuteWithOutput(ProcessStartInfo startInfo, bool standardError)
        {
            startInfo.RedirectStandardOutput = !standardError;
            startInfo.RedirectStandardError = standardError;

            using (var process = Process.Start(startInfo))
            {
                using (var output = standardError ? process.StandardError : process.StandardOutput)
                {
                    // Reading to the end before WaitForExit keeps the child from blocking on a
                    // full output pipe.
                    var result = await output.ReadToEndAsync();

                    process.WaitForExit();

                    return result;
                }
            }
        }
    }
}
