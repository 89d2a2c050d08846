/*
 * Builds the tray icon's right-click menu as a ContextMenuStrip. The five detail lines are set
 * only through ShowStatus, which the constructor calls once with null and the tray application
 * calls after each poll. The local domains submenu is rebuilt by ShowLocalDomains: once, empty, in
 * the constructor, then after each asynchronous query started by the Opening event. The
 * diagnostics action keeps at most one window, tracked in _diagnosticsForm, and Exit disposes that
 * window before ending the message loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using log4net;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// The icon's menu: the agent's status details (from the tray's last poll), the local domains
    /// (asked of the agent each time the menu opens), then the actions (run diagnostics, exit).
    /// </summary>
    public class TrayIconContextMenu : ContextMenuStrip, ITrayIconContextMenu
    {
        /// <summary>
        /// Shown for any status field that is null or empty, e.g. "Version: -" while the agent has
        /// not answered yet.
        /// </summary>
        private const string UNKNOWN = "-";

        private readonly IDnsServerResolver _dnsServerResolver;
        private readonly ITrayIconStatusManager _trayIconStatusManager;
        private readonly Func<IDiagnosticsForm> _diagnosticsFormFactory;
        private readonly ILog _logger;
        private readonly ToolStripMenuItem _statusItem;
        private readonly ToolStripMenuItem _versionItem;
        private readonly ToolStripMenuItem _hostnameItem;
        private readonly ToolStripMenuItem _usernameItem;
        private readonly ToolStripMenuItem _lastSyncItem;
        private readonly ToolStripMenuItem _localDomainsItem;
        /// <summary>
        /// The open diagnostics window, or null. Its FormClosed handler sets it back to null, so
        /// the next click creates a fresh one.
        /// </summary>
        private IDiagnosticsForm _diagnosticsForm;

        public TrayIconContextMenu(IDnsServerResolver dnsServerResolver, ITrayIconStatusManager trayIconStatusManager, Func<IDiagnosticsForm> diagnosticsFormFactory, ILog logger)
        {
            _dnsServerResolver = dnsServerResolver;
            _trayIconStatusManager = trayIconStatusManager;
            _diagnosticsFormFactory = diagnosticsFormFactory;
            _logger = logger;

            // Text starts empty because ShowStatus at the end of the constructor fills all five
            // detail lines. None of them gets a click handler.
            _statusItem = ToolStripMenuItemWithHandler(string.Empty, "Protection status reported by the agent");
            _versionItem = ToolStripMenuItemWithHandler(string.Empty, "Agent version");
            _hostnameItem = ToolStripMenuItemWithHandler(string.Empty, "Host name the agent reports");
            _usernameItem = ToolStripMenuItemWithHandler(string.Empty, "User name the agent reports");
            _lastSyncItem = ToolStripMenuItemWithHandler(string.Empty, "Last synchronization with the dashboard");
            _localDomainsItem = ToolStripMenuItemWithHandler("Local domains", "Domains resolved by the local network's DNS servers");
            // A Font is immutable, so the bold style needs a new Font built from the item's
            // current one.
            _statusItem.Font = new Font(_statusItem.Font, FontStyle.Bold);

            Items.AddRange(new ToolStripItem[]
            {
                _statusItem, _versionItem, _hostnameItem, _usernameItem, _lastSyncItem,
                new ToolStripSeparator(),
                _localDomainsItem,
                new ToolStripSeparator(),
                ToolStripMenuItemWithHandler("Run diagnostics...", "Collects diagnostics of this computer", RunDiagnosticsClick),
                ToolStripMenuItemWithHandler("Exit", "Closes the tray icon; the agent keeps running", ExitClick)
            });

            // Filled before the first opening, so the menu never shows blank detail lines or an
            // empty submenu. Null status gives the manager's default title and "-" for every
            // field.
            ShowStatus(null);
            ShowLocalDomains(new string[0]);
            // The async lambda returns at its first await, so the menu opens without waiting for
            // the DNS query. RefreshLocalDomainsAsync catches its own exceptions, so nothing
            // escapes this void handler.
            Opening += async (sender, e) => await RefreshLocalDomainsAsync();
        }

        /// <summary>
        /// Without a clickHandler the item does nothing when clicked. ShowLocalDomains uses it this
        /// way for each domain, with a null tooltip.
        /// </summary>
        public ToolStripMenuItem ToolStripMenuItemWithHandler(string text, string toolTipText, EventHandler clickHandler = null)
        {
            var item = new ToolStripMenuItem(text) { ToolTipText = toolTipText };
            if (clickHandler != null)
            {
                item.Click += clickHandler;
            }

            return item;
        }

        /// <summary>
        /// The submenu is sized when it drops down, so the domains can arrive after the menu has
        /// opened. A failed or timed out query shows none.
        /// </summary>
        private async Task RefreshLocalDomainsAsync()
        {
            try
            {
                var answer = await _dnsServerResolver.ResolveLocalDomainsAsync();
                // Opening is raised on the UI thread, so this line resumes there after the await
                // and may touch the menu items directly.
                ShowLocalDomains(_dnsServerResolver.ParseLocalDomains(answer).ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to refresh the local domains", ex);
            }
        }

        /// <summary>
        /// Called by TrayIconApplication with each polled status, so the details are current
        /// whenever the menu opens.
        /// </summary>
        public void ShowStatus(TrayIconStatus status)
        {
            _statusItem.Text = _trayIconStatusManager.ResolveStatusTitle(status);
            _versionItem.Text = $"Version: {ValueOrUnknown(status?.Version)}";
            _hostnameItem.Text = $"Host name: {ValueOrUnknown(status?.Hostname)}";
            _usernameItem.Text = $"User name: {ValueOrUnknown(status?.Username)}";
            _lastSyncItem.Text = $"Last sync: {ValueOrUnknown(status?.LastApiSync)}";
        }

        private void ShowLocalDomains(string[] localDomains)
        {
            // Cleared first, so opening the menu repeatedly does not pile up the entries of
            // earlier queries.
            _localDomainsItem.DropDownItems.Clear();
            foreach (var localDomain in localDomains)
            {
                _localDomainsItem.DropDownItems.Add(ToolStripMenuItemWithHandler(localDomain, null));
            }

            if (localDomains.Length == 0)
            {
                // A disabled placeholder, so the submenu still has an entry when the query
                // returned no domains or no refresh has finished yet.
                _localDomainsItem.DropDownItems.Add(new ToolStripMenuItem("(none)") { Enabled = false });
            }
        }

        private static string ValueOrUnknown(string value) => value.IsNotEmpty() ? value : UNKNOWN;

        /// <summary>
        /// One diagnostics window at a time: a second click brings the open one to the front.
        /// </summary>
        private void RunDiagnosticsClick(object sender, EventArgs e)
        {
            // IsDisposed also covers a window that was disposed without its FormClosed handler
            // clearing the field.
            if (_diagnosticsForm is Form openForm && !openForm.IsDisposed)
            {
                openForm.Activate();
                return;
            }

            _diagnosticsForm = _diagnosticsFormFactory();
            // The factory must return a Form subclass; the cast throws InvalidCastException
            // otherwise.
            var form = (Form)_diagnosticsForm;
            // Clears the field once the window closes, so the next click creates a new window
            // instead of activating a closed one.
            form.FormClosed += (s, args) => _diagnosticsForm = null;
            form.Show();
        }

        private void ExitClick(object sender, EventArgs e)
        {
            // Any open diagnostics window is disposed first; Application.Exit then ends the
            // message loop that TrayIconContext runs.
            _diagnosticsForm?.DisposeForm();
            Application.Exit();
        }
    }
}
