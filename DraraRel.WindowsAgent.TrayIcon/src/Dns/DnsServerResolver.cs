/*
 * Queries a local DNS listener, whose address comes from the registry, for TXT records: one
 * configured name lists local domains, another holds a JSON status that becomes a TrayIconStatus.
 * GetAnswerAsync reads the address, reuses or creates a cached client for it and sends the query.
 * ResolveLocalDomainsAsync and RetrieveStatusAsync turn any exception into null.
 */
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.TrayIcon.Dns
{
    public class DnsServerResolver : IDnsServerResolver
    {
        /// <summary>
        /// Holds cached clients per type; only the Local list is created and filled, but lookups
        /// search every list by server address.
        /// </summary>
        private ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; set; }
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IJsonSerializer _jsonSerializer;

        public DnsServerResolver(IConfiguration configuration, IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory, IJsonSerializer jsonSerializer)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _jsonSerializer = jsonSerializer;
            InitializeClients();
        }

        /// <summary>
        /// Replaces the cache with one empty Local list, which CreateDnsClient needs to exist;
        /// calling it drops all cached clients.
        /// </summary>
        public void InitializeClients()
        {
            Clients = new ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>>();
            Clients[DnsClientType.Local] = new List<DnsClientWrapper>();
        }

        public string GetClientListeningAddress()
        {
            var address = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Address, false);
            if (string.IsNullOrEmpty(address) || address == "0.0.0.0")
            {
                address = _windowsRegistry.GetKeyValue(WindowsRegistryKey.AddressIpv6, false);
            }

            // Null means no usable listener, and GetAnswerAsync then returns a null answer without
            // querying.
            if (string.IsNullOrEmpty(address) || IsInvalidAddress(address))
            {
                return null;
            }

            return address;
        }

        public async Task<DnsMessage> ResolveLocalDomainsAsync()
        {
            try
            {
                return await GetAnswerAsync(_configuration.LocalDomainName);
            }
            catch
            {
                // A null result here makes ParseLocalDomains return an empty sequence.
                return null;
            }
        }

        /// <summary>
        /// Yields the non-empty text of each TXT record, or an empty sequence when the answer is
        /// null.
        /// </summary>
        public IEnumerable<string> ParseLocalDomains(DnsMessage answer) =>
            answer?.AnswerRecords.OfType<TxtRecord>().Where(record => !string.IsNullOrEmpty(record.TextData)).Select(record => record.TextData) ?? Enumerable.Empty<string>();

        public async Task<TrayIconStatus> RetrieveStatusAsync()
        {
            try
            {
                var answer = await GetAnswerAsync(_configuration.StatusDomainName);
                // Only the first TXT record is read; its text is deserialized as TrayIconStatus
                // JSON.
                var statusString = answer?.AnswerRecords.OfType<TxtRecord>().FirstOrDefault()?.TextData;

                return string.IsNullOrEmpty(statusString) ? null : _jsonSerializer.Deserialize<TrayIconStatus>(statusString);
            }
            catch
            {
                return null;
            }
        }

        public async Task<DnsMessage> GetAnswerAsync(string domainName)
        {
            var serverAddress = GetClientListeningAddress();
            if (serverAddress.IsEmpty())
            {
                return null;
            }

            // Always asks for TXT records; a malformed name or failed query throws to the caller.
            return await GetDnsClientByAddress(serverAddress).ResolveAsync(DomainName.Parse(domainName), RecordType.Txt);
        }

        /// <summary>
        /// Rejects three spellings of the IPv6 unspecified address and any string int.TryParse
        /// accepts, such as 0.
        /// </summary>
        private static bool IsInvalidAddress(string address)
        {
            return
                address == "::" ||
                address == "::0" ||
                address == "0:0:0:0:0:0:0:0" ||
                int.TryParse(address, out var _);
        }

        private IDnsClientBase CreateDnsClient(string address, int port)
        {
            var client = _dnsClientFactory.Create(address, port, _configuration.DnsQueryTimeout, true, false, false, false);

            // Only a non-null client is cached, so a failed creation is retried on the next query.
            if (client != null)
            {
                Clients[DnsClientType.Local].Add(new DnsClientWrapper(client, address));
            }

            return client;
        }

        private IDnsClient GetDnsClientByAddress(string address)
        {
            // Matching is by exact string, so ::1 and 0:0:0:0:0:0:0:1 would get separate clients.
            var clientWrapper = Clients.Values.SelectMany(clientList => clientList).FirstOrDefault(client => client.Server == address);

            // A miss creates and caches a client on the default DNS port; if the factory returned
            // null, ResolveAsync on it throws, which the public callers catch.
            return clientWrapper == null ? (IDnsClient)CreateDnsClient(address, (int)DnsPort.Default) : (IDnsClient)clientWrapper.Client;
        }
    }
}
