/*
 * Single query that returns the operating system caption as a string.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public interface IManagementInstrumentation
    {
        string GetOsCaption();
    }
}
