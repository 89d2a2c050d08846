/*
 * Maps a TrayIconStatus to its display title and icon, and accepts a status through
 * SetDefaultStatus.
 */
using System.Drawing;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconStatusManager
    {
        void SetDefaultStatus(TrayIconStatus status);
        string ResolveStatusTitle(TrayIconStatus status);
        Icon ResolveStatusIcon(TrayIconStatus status);
    }
}
