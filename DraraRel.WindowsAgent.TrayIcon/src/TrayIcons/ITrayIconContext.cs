/*
 * Contract giving read-only access to the tray icon application object.
 */
using System.Windows;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconContext
    {
        ITrayIconApplication Application { get; }
    }
}
