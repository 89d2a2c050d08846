/*
 * Tray icon status codes: zero means no problem, and each problem state is negative.
 */
namespace DraraRel.WindowsAgent.Common.TrayIcons
{
    public enum TrayIconStatusCode
    {
        None = 0,
        NetworkProblem = -1,
        LocalSystemProblem = -2,
        ServicePaused = -3
    }
}
