/*
 * Entry contract with one Start method; the container maps it to ApplicationRunner.
 */
namespace DraraRel.WindowsAgent.TrayIcon
{
    public interface IApplicationRunner
    {
        void Start();
    }
}
