namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconChecker
    {
        /// <summary>
        /// Whether the registry's TrayIcon value lets the icon show.
        /// </summary>
        bool IsTrayIconEnabled();
    }
}
