/*
 * Diagnostics form contract: disposable, plus a separate DisposeForm teardown.
 */
using System;

namespace DraraRel.WindowsAgent.TrayIcon.Forms
{
    public interface IDiagnosticsForm : IDisposable
    {
        void DisposeForm();
    }
}
