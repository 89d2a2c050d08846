/*
 * Disposable tray application contract that exposes its current TrayIconStatus as read-only.
 */
using DraraRel.WindowsAgent.Common.TrayIcons;
using System;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconApplication : IDisposable
    {
        TrayIconStatus Status { get; }
    }
}
