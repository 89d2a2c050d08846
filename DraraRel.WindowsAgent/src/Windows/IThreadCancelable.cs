/*
 * Marks a type as holding a settable CancellationTokenSource for cancelling its thread work.
 */
using System.Threading;

namespace DraraRel.WindowsAgent.Windows
{
    public interface IThreadCancelable
    {
        CancellationTokenSource ThreadCancelToken { get; set; }
    }
}
