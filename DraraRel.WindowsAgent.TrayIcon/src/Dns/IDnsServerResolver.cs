using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.TrayIcons;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.TrayIcon.Dns
{
    /// <summary>
    /// Queries the running agent, at the address it wrote to the registry, for TXT records.
    /// </summary>
    public interface IDnsServerResolver
    {
        void InitializeClients();

        /// <summary>
        /// The agent's listening address from the registry, or null when none is usable.
        /// </summary>
        string GetClientListeningAddress();

        Task<DnsMessage> ResolveLocalDomainsAsync();

        IEnumerable<string> ParseLocalDomains(DnsMessage answer);

        /// <summary>
        /// The agent's status, or null when it does not answer.
        /// </summary>
        Task<TrayIconStatus> RetrieveStatusAsync();

        Task<DnsMessage> GetAnswerAsync(string domainName);
    }
}
