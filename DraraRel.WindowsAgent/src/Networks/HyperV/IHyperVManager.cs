/*
 * Contract for checking, starting and stopping a Hyper-V service.
 */
namespace DraraRel.WindowsAgent.Networks.HyperV
{
    public interface IHyperVManager
    {
        bool IsServiceActive { get; }
        void StartService();
        void StopService();
    }
}
