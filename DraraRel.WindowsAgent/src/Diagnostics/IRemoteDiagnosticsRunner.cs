/*
 * Declares a disposable runner of remote diagnostics for one report id.
 */
using System;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public interface IRemoteDiagnosticsRunner : IDisposable
    {
        void Run(int reportId);
    }
}
