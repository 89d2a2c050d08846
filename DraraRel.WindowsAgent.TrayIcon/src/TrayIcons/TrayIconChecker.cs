using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public class TrayIconChecker : ITrayIconChecker
    {
        private readonly IWindowsRegistry _windowsRegistry;

        public TrayIconChecker(IWindowsRegistry windowsRegistry)
        {
            _windowsRegistry = windowsRegistry;
        }

        /// <summary>
        /// A missing value shows the icon; a stored value shows it only when it is 1 or true (a
        /// DWORD comes back as its number in text), so 0 or false hides it.
        /// </summary>
        public bool IsTrayIconEnabled()
        {
            var value = _windowsRegistry.GetKeyValue(WindowsRegistryKey.TrayIcon, false);

            return value.IsEmpty() || value.Trim() == "1" || value.TryTo<bool>();
        }
    }
}
