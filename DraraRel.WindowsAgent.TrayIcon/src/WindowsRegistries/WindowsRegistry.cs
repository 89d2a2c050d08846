using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;

namespace DraraRel.WindowsAgent.TrayIcon.WindowsRegistries
{
    /// <summary>
    /// The tray's registry: values without a key path are read under the agent's key, configured
    /// as WindowsHKLMRegistryKey.
    /// </summary>
    public class WindowsRegistry : WindowsRegistryBase
    {
        public WindowsRegistry(IConfiguration configuration)
        {
            DefaultWindowsRegistryKey = configuration.WindowsHKLMRegistryKey;
        }
    }
}
