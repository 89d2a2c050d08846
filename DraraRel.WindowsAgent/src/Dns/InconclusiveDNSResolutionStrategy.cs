/*
 * Decides whether inconclusive DNS resolutions are ignored, letting a registry value override the
 * configuration setting.
 */
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Dns
{
    public class InconclusiveDNSResolutionStrategy : IInconclusiveDNSResolutionStrategy
    {
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        
        public InconclusiveDNSResolutionStrategy(
            IConfiguration configuration,
            IWindowsRegistry windowsRegistry)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
        }

        /// <summary>
        /// Evaluated on each access without caching: a non-empty registry value is converted with
        /// TryTo&lt;bool&gt;, otherwise the configured value is used.
        /// </summary>
        public bool Ignore
        {
            get
            {
                var value = _windowsRegistry.GetKeyValue(WindowsRegistryKey.IgnoreInconclusiveDNSResolution, false);
                return value.IsNotEmpty() ? value.TryTo<bool>() : _configuration.IgnoreInconclusiveDNSResolution;
            }
        }
    }
}
