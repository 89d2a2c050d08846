/*
 * Declares a start/stop update runner whose work method has a timer Elapsed handler signature.
 */
using System;
using System.Timers;

namespace DraraRel.WindowsAgent.Clients
{
    public interface IAutoUpdateRunner : IDisposable
    {
        void Stop();
        void Start();
        void AutoUpdateProcess(object sender, ElapsedEventArgs e);
    }
}
