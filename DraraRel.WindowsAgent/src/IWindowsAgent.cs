/*
 * Declares the agent host: machine id, settable GDPR and validation flags, service restart and
 * console run.
 */
namespace DraraRel.WindowsAgent
{
    public interface IWindowsAgent
    {
        string MachineId { get; }
        bool Gdpr { get; set; }
        bool Validated { get; set; }
        void RestartService();
        void RunAsConsole(string[] args);
    }
}
