using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using log4net;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// The notification area icon: polls the agent's status every TrayIconUpdateStatusInterval
    /// seconds (registry) and shows it as the icon and its title. The icon shows while the
    /// registry's TrayIcon value allows it.
    /// </summary>
    public class TrayIconApplication : ITrayIconApplication
    {
        /// <summary>
        /// Seconds between status queries when the registry holds no usable interval.
        /// </summary>
        private const int DEFAULT_UPDATE_STATUS_INTERVAL = 10;

        private readonly ITrayIconChecker _trayIconChecker;
        private readonly ITrayIconStatusManager _trayIconStatusManager;
        private readonly IDnsServerResolver _dnsServerResolver;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly ILog _logger;
        private readonly TrayIconContextMenu _contextMenu;
        private readonly NotifyIcon _notifyIcon;
        private readonly Timer _timer;
        private bool _updating;
        private bool _disposed;

        public TrayIconApplication(ITrayIconChecker trayIconChecker, ITrayIconContextMenu trayIconContextMenu, ITrayIconStatusManager trayIconStatusManager, IDnsServerResolver dnsServerResolver, IWindowsRegistry windowsRegistry, ILog logger)
        {
            _trayIconChecker = trayIconChecker;
            _trayIconStatusManager = trayIconStatusManager;
            _dnsServerResolver = dnsServerResolver;
            _windowsRegistry = windowsRegistry;
            _logger = logger;

            // The menu is the container's TrayIconContextMenu, a ContextMenuStrip that also shows
            // each polled status. Until the agent first answers, the icon shows the default status.
            _contextMenu = trayIconContextMenu as TrayIconContextMenu;
            _notifyIcon = new NotifyIcon
            {
                ContextMenuStrip = _contextMenu,
                Icon = _trayIconStatusManager.ResolveStatusIcon(null),
                Text = _trayIconStatusManager.ResolveStatusTitle(null),
                Visible = _trayIconChecker.IsTrayIconEnabled()
            };

            _timer = new Timer { Interval = UpdateStatusInterval * 1000 };
            _timer.Tick += async (sender, e) => await UpdateStatusAsync();
            _timer.Start();

            _ = UpdateStatusAsync();
        }

        public TrayIconStatus Status { get; private set; }

        /// <summary>
        /// Read at every tick, so a changed registry value takes effect at the next one.
        /// </summary>
        private int UpdateStatusInterval
        {
            get
            {
                var interval = _windowsRegistry.GetKeyValue(WindowsRegistryKey.TrayIconUpdateStatusInterval, false).TryTo<int>();

                return interval <= 0 ? DEFAULT_UPDATE_STATUS_INTERVAL : interval;
            }
        }

        /// <summary>
        /// Runs on the UI thread (timer tick), so the await resumes there. A tick that comes while
        /// the previous query still waits for its timeout is skipped.
        /// </summary>
        private async Task UpdateStatusAsync()
        {
            if (_updating) return;
            _updating = true;

            try
            {
                _notifyIcon.Visible = _trayIconChecker.IsTrayIconEnabled();

                var status = await _dnsServerResolver.RetrieveStatusAsync();
                if (_disposed) return;

                Status = status;
                _contextMenu?.ShowStatus(status);
                _notifyIcon.Icon = _trayIconStatusManager.ResolveStatusIcon(status);
                _notifyIcon.Text = _trayIconStatusManager.ResolveStatusTitle(status);
                _timer.Interval = UpdateStatusInterval * 1000;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update the tray icon status", ex);
            }
            finally
            {
                _updating = false;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _timer.Dispose();
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
        }
    }
}
