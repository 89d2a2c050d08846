using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.WindowsRegistries
{
    /// <summary>
    /// The agent's registry: values without a key path are read and written under the key
    /// configured as WindowsHKLMRegistryKey.
    /// </summary>
    public class WindowsRegistry : WindowsRegistryBase
    {
        public WindowsRegistry(IConfiguration configuration)
        {
            DefaultWindowsRegistryKey = configuration.WindowsHKLMRegistryKey;
        }
    }
}
