using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.WindowsRegistries
{
    /// <summary>
    /// The agent's registry: values without a key path are read and written under the key
    /// configured as WindowsHKLMRegistryKey. Each write is flushed, so a value written while the
    /// service stops is kept even when the host process ends right after.
    /// </summary>
    public class WindowsRegistry : WindowsRegistryBase
    {
        public WindowsRegistry(IConfiguration configuration)
        {
            DefaultWindowsRegistryKey = configuration.WindowsHKLMRegistryKey;
        }

        public override void SetString(string keyPath, string keyName, string keyValue)
        {
            base.SetString(keyPath, keyName, keyValue);
            Flush(keyPath);
        }

        public override void SetKeyValue<T>(string keyPath, string keyName, T keyValue)
        {
            base.SetKeyValue(keyPath, keyName, keyValue);
            Flush(keyPath);
        }

        private void Flush(string keyPath)
        {
            using (var key = GetRegistryKey(keyPath, true))
            {
                key?.Flush();
            }
        }
    }
}
