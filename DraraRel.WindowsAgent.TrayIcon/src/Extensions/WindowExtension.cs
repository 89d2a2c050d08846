/*
 * Runs an action synchronously on a WPF window's dispatcher thread, and does nothing for a null
 * window.
 */
using System;
using System.Windows;

namespace DraraRel.WindowsAgent.TrayIcon.Extensions
{
    public static class WindowExtension
    {
        public static void RunInUIThread(this Window @this, Action action)
        {
            @this?.Dispatcher.Invoke(action);
        }
    }
}
