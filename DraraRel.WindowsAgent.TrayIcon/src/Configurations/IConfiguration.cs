namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    /// <summary>
    /// The tray's settings, read from its App.config appSettings.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// Base URL the diagnostics result is shared to.
        /// </summary>
        string ApiUrl { get; }

        /// <summary>
        /// HKLM key holding the agent's values (Address, TrayIcon, ClientId, ...).
        /// </summary>
        string WindowsHKLMRegistryKey { get; }

        /// <summary>
        /// TXT name the agent answers with its status as JSON; the agent's TrayIconDomainName.
        /// </summary>
        string StatusDomainName { get; }

        /// <summary>
        /// TXT name the agent answers with the local domains.
        /// </summary>
        string LocalDomainName { get; }

        /// <summary>
        /// Milliseconds to wait for the agent's answer.
        /// </summary>
        int DnsQueryTimeout { get; }
    }
}
