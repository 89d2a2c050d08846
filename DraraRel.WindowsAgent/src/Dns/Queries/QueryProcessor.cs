using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.LocalDomains;
using log4net;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    /// <summary>
    /// Answers one received query, in this order: the tray's status query (TXT for
    /// TrayIconDomainName) and local domains query (TXT for LocalDomainsSyncDomainName) from the
    /// agent's own state; a local domain through its local resolvers; a type listed in
    /// IncompatibleDnsRecordTypes, or any query while the client type is Local, through the
    /// adapters' original DNS servers; anything else through the upstream clients of the current
    /// client type with the agent's EDNS0 options. ServerFailure when nothing answers.
    /// </summary>
    public class QueryProcessor : IQueryProcessor
    {
        /// <summary>
        /// The tray polls, so its answers must not be cached.
        /// </summary>
        private const int LocalAnswerTimeToLive = 0;

        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IEdns0OptionsProvider _eDns0OptionsProvider;
        private readonly IJsonSerializer _jsonSerializer;

        public QueryProcessor(ILog logger, IConfiguration configuration, IEdns0OptionsProvider eDns0OptionsProvider, IJsonSerializer jsonSerializer)
        {
            _logger = logger;
            _configuration = configuration;
            _eDns0OptionsProvider = eDns0OptionsProvider;
            _jsonSerializer = jsonSerializer;
        }

        public IDnsProxy DnsProxy { get; set; }

        public List<IPAddress> SpecialIpAddresses { get; set; } = new List<IPAddress>();

        public bool TrayIconQuery(QueryReceivedEventArgs queryReceivedEventArgs)
        {
            return IsTxtQueryFor(queryReceivedEventArgs?.Query as DnsMessage, _configuration.TrayIconDomainName);
        }

        /// <summary>
        /// Not running reads as ServicePaused, client type Local (upstream unreachable) as
        /// NetworkProblem and None (host info never set) as LocalSystemProblem.
        /// </summary>
        public TrayIconStatus BuildTrayIconStatus(string customHostName, string username, DateTime lastSync, DnsClientType dnsClientType)
        {
            var running = DnsProxy != null && !DnsProxy.Stopped;
            var errorCode = TrayIconStatusCode.None;
            if (!running)
            {
                errorCode = TrayIconStatusCode.ServicePaused;
            }
            else if (dnsClientType == DnsClientType.None)
            {
                errorCode = TrayIconStatusCode.LocalSystemProblem;
            }
            else if (dnsClientType == DnsClientType.Local || dnsClientType == DnsClientType.LocalIpv6)
            {
                errorCode = TrayIconStatusCode.NetworkProblem;
            }

            return new TrayIconStatus
            {
                IsRunning = running,
                IsEncrypted = dnsClientType == DnsClientType.DnsOverTls,
                Version = _configuration.Version.ToString(3),
                Hostname = customHostName,
                Username = username,
                LastApiSync = lastSync == default(DateTime) ? string.Empty : lastSync.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ErrorCode = errorCode
            };
        }

        /// <summary>
        /// Id, questions, opcode and RD/CD come from the query; return code, answer and authority
        /// records and AA/AD from the answer. The additional records go through
        /// RemoveEmptyEdns0OptionsFromRecords; their OPT record is kept only when the query used
        /// EDNS. No answer gives ServerFailure.
        /// </summary>
        public DnsMessage BuildQueryResponse(DnsMessage query, DnsMessage answer, IEnumerable<DnsRecordBase> additionalRecords)
        {
            var response = query.CreateResponseInstance();
            response.IsRecursionAllowed = true;

            if (answer == null)
            {
                response.ReturnCode = ReturnCode.ServerFailure;
                return response;
            }

            response.ReturnCode = answer.ReturnCode;
            response.IsAuthoritiveAnswer = answer.IsAuthoritiveAnswer;
            response.IsAuthenticData = answer.IsAuthenticData;
            response.AnswerRecords.AddRange(answer.AnswerRecords.OrEmpty());
            response.AuthorityRecords.AddRange(answer.AuthorityRecords.OrEmpty());

            var records = _eDns0OptionsProvider.RemoveEmptyEdns0OptionsFromRecords(additionalRecords).ToList();
            response.AdditionalRecords.AddRange(records.Where(o => !(o is OptRecord)));

            var optRecord = records.OfType<OptRecord>().FirstOrDefault();
            if (optRecord != null && query.IsEDnsEnabled)
            {
                response.EDnsOptions = optRecord;
            }

            return response;
        }

        public async Task PopulateQueryResponse(DnsMessage query, InterfaceProtocolType protocol, QueryReceivedEventArgs eventArgs)
        {
            DnsMessage response = null;
            try
            {
                response = await ResolveQuery(query, protocol, eventArgs);
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to answer {protocol.ToIpString()} query {query.Questions.FirstOrDefault()}", e);
            }

            eventArgs.Response = response ?? BuildQueryResponse(query, null, null);
        }

        /// <summary>
        /// Null for anything that is not a DNS query message.
        /// </summary>
        public DnsMessage GetReceivedQuery(InterfaceProtocolType protocol, QueryReceivedEventArgs eventArgs)
        {
            if (!(eventArgs?.Query is DnsMessage query) || !query.IsQuery)
            {
                _logger.Debug($"Ignoring a {protocol.ToIpString()} message from {eventArgs?.RemoteEndpoint} that is not a DNS query");
                return null;
            }

            _logger.Debug($"{protocol.ToIpString()} {eventArgs.ProtocolType} query from {eventArgs.RemoteEndpoint}: {string.Join("; ", query.Questions)}");
            return query;
        }

        private async Task<DnsMessage> ResolveQuery(DnsMessage query, InterfaceProtocolType protocol, QueryReceivedEventArgs eventArgs)
        {
            var question = query.Questions.FirstOrDefault();
            if (question == null)
            {
                var response = query.CreateResponseInstance();
                response.ReturnCode = ReturnCode.FormatError;
                return response;
            }

            var localHostManager = DnsProxy.LocalHostManager;
            var hostInfo = localHostManager.HostInfo;
            var queryArgs = new QueryArgs
            {
                LocalDomainsManagerIpv4 = GetValue(localHostManager.LocalDomainsManagers, InterfaceProtocolType.Ipv4),
                LocalDomainsManagerIpv6 = GetValue(localHostManager.LocalDomainsManagers, InterfaceProtocolType.Ipv6),
                Ipv6Enabled = DnsProxy.Ipv6Enabled
            };
            var clientType = GetValue<DnsClientType>(hostInfo, EDns0LocalOptionType.AvailableDnsClientType);

            if (TrayIconQuery(eventArgs))
            {
                queryArgs.TrayIconStatus = BuildTrayIconStatus(
                    GetValue<string>(hostInfo, EDns0LocalOptionType.HostName),
                    GetValue<string>(hostInfo, EDns0LocalOptionType.Username),
                    GetValue<DateTime>(hostInfo, EDns0LocalOptionType.LastApiSync),
                    clientType);

                return BuildTxtResponse(query, question.Name, new[] { _jsonSerializer.Serialize(queryArgs.TrayIconStatus) });
            }

            if (IsTxtQueryFor(query, _configuration.LocalDomainsSyncDomainName))
            {
                queryArgs.LocalDomains = GetLocalDomains(queryArgs);

                return BuildTxtResponse(query, question.Name, queryArgs.LocalDomains.SelectMany(o => o.Value).Distinct());
            }

            var name = question.Name.ToString();
            var localDomainsManager = protocol == InterfaceProtocolType.Ipv6 && queryArgs.Ipv6Enabled
                ? queryArgs.LocalDomainsManagerIpv6
                : queryArgs.LocalDomainsManagerIpv4;
            if (localDomainsManager != null && localDomainsManager.IsLocalDomain(name))
            {
                var localDomainClients = localDomainsManager.GetLocalDomainClients(name);
                _logger.Debug($"{name} is a local domain, resolving it through [{localDomainClients?.Servers}]");

                return BuildResponse(query, await Resolve(localDomainClients?.Client, question, PlainOptions(query)));
            }

            if (clientType == DnsClientType.Local || clientType == DnsClientType.LocalIpv6 || clientType == DnsClientType.None ||
                _configuration.IncompatibleDnsRecordTypes.OrEmpty().Contains(question.RecordType))
            {
                var localClient = GetValue(localHostManager.LocalClients, protocol) ??
                                  GetValue(localHostManager.LocalClients, protocol == InterfaceProtocolType.Ipv4 ? InterfaceProtocolType.Ipv6 : InterfaceProtocolType.Ipv4);

                return BuildResponse(query, await Resolve(localClient, question, PlainOptions(query)));
            }

            var eDns0Info = new Edns0Info
            {
                HostInfo = hostInfo,
                LocalIpAddresses = localHostManager.LocalIpAddresses,
                BackupData = localHostManager.BackupData
            };
            var options = _eDns0OptionsProvider.GetEdns0Options(eventArgs, clientType, eDns0Info, true);
            var clients = GetValue(DnsProxy.DnsServerPingerClients, clientType).OrEmpty().OrderByDescending(o => o.Reachable);
            foreach (var client in clients)
            {
                var answer = await Resolve(client.Client, question, options);
                if (answer != null && answer.ReturnCode != ReturnCode.ServerFailure)
                {
                    return BuildResponse(query, answer);
                }

                _logger.Debug($"No answer from {client.Server} ({clientType.ToFriendlyString()}) for {question}");
            }

            return null;
        }

        private DnsMessage BuildResponse(DnsMessage query, DnsMessage answer)
        {
            return BuildQueryResponse(query, answer, answer?.AdditionalRecords);
        }

        private DnsMessage BuildTxtResponse(DnsMessage query, DomainName name, IEnumerable<string> texts)
        {
            var answer = new DnsMessage { IsAuthoritiveAnswer = true, ReturnCode = ReturnCode.NoError };
            answer.AnswerRecords.AddRange(texts.Select(o => new TxtRecord(name, LocalAnswerTimeToLive, o)));

            return BuildQueryResponse(query, answer, null);
        }

        /// <summary>
        /// Sorted domains (without their leading dot) of the managers in use: "global" for the
        /// global ones and one entry per named set of OtherDomains (the dashboard's fake interfaces).
        /// </summary>
        private static Dictionary<string, IEnumerable<string>> GetLocalDomains(QueryArgs queryArgs)
        {
            var managers = queryArgs.Ipv6Enabled
                ? new[] { queryArgs.LocalDomainsManagerIpv4, queryArgs.LocalDomainsManagerIpv6 }
                : new[] { queryArgs.LocalDomainsManagerIpv4 };
            var result = new Dictionary<string, IEnumerable<string>>();
            foreach (var manager in managers.Where(o => o != null))
            {
                AddDomains(result, "global", manager.GlobalDomains);
                foreach (var other in manager.OtherDomains.OrEmpty())
                {
                    AddDomains(result, other.Key, other.Value);
                }
            }

            return result;
        }

        private static void AddDomains(IDictionary<string, IEnumerable<string>> result, string key, LocalDomain localDomain)
        {
            var domains = localDomain?.GetSortedDomains().Select(o => o.TrimStart('.')) ?? Enumerable.Empty<string>();
            result[key] = result.TryGetValue(key, out var existing) ? existing.Concat(domains).Distinct().ToList() : domains.ToList();
        }

        private async Task<DnsMessage> Resolve(IDnsClientBase client, DnsQuestion question, DnsQueryOptions options)
        {
            if (client == null)
            {
                return null;
            }

            try
            {
                return await client.ResolveAsync(question.Name, question.RecordType, question.RecordClass, options);
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to resolve {question}", e);
                return null;
            }
        }

        /// <summary>
        /// Options for the local resolvers and the original DNS servers: no agent options.
        /// </summary>
        private static DnsQueryOptions PlainOptions(DnsMessage query)
        {
            return new DnsQueryOptions { IsRecursionDesired = query.IsRecursionDesired };
        }

        private bool IsTxtQueryFor(DnsMessage query, string domainName)
        {
            var question = query?.Questions.FirstOrDefault();
            return question != null && question.RecordType == RecordType.Txt && domainName.IsNotEmpty() &&
                   string.Equals(question.Name.ToString(), domainName.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
        }

        private static TValue GetValue<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        private static T GetValue<T>(IDictionary<EDns0LocalOptionType, object> hostInfo, EDns0LocalOptionType key)
        {
            return hostInfo != null && hostInfo.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        }
    }
}
