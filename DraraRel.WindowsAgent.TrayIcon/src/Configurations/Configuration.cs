using DraraRel.WindowsAgent.Common;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    public class Configuration : ConfigurationBase, IConfiguration
    {
        /// <summary>
        /// Same default as the agent's, in milliseconds.
        /// </summary>
        private const int DEFAULT_DNS_QUERY_TIMEOUT = 1980;

        public string StatusDomainName => GetConfigurationValue(nameof(StatusDomainName));

        public string LocalDomainName => GetConfigurationValue(nameof(LocalDomainName));

        public int DnsQueryTimeout
        {
            get
            {
                // A missing, non-numeric, zero or negative value gives the default.
                var queryTimeout = GetConfigurationValue(nameof(DnsQueryTimeout)).TryTo<int>();

                return queryTimeout <= 0 ? DEFAULT_DNS_QUERY_TIMEOUT : queryTimeout;
            }
        }
    }
}
