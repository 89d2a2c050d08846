/*
 * Creates a menu item from text and tooltip, with an optional click handler defaulting to null.
 */
using System;
using System.Windows.Forms;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconContextMenu
    {
        ToolStripMenuItem ToolStripMenuItemWithHandler(string text, string toolTipText, EventHandler clickHandler = null);
    }
}
