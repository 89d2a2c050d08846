/*
 * Contract for handling a received DNS query. It reads the query for a protocol out of
 * QueryReceivedEventArgs, fills in the response asynchronously, and builds a response for a query
 * from an answer plus additional records. It also exposes a settable DnsProxy and
 * SpecialIpAddresses list, and supports the tray icon by recognising tray-icon queries and
 * assembling a TrayIconStatus from host name, user, last sync time and client type.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.Dns.Queries
{
    public interface IQueryProcessor
    {
        IDnsProxy DnsProxy { get; set; }
        List<IPAddress> SpecialIpAddresses { get; set; }
        bool TrayIconQuery(QueryReceivedEventArgs queryReceivedEventArgs);
        TrayIconStatus BuildTrayIconStatus(string customHostName, string username, DateTime lastSync, DnsClientType dnsClientType);
        DnsMessage BuildQueryResponse(DnsMessage query, DnsMessage answer, IEnumerable<DnsRecordBase> additionalRecords);
        Task PopulateQueryResponse(DnsMessage query, InterfaceProtocolType protocol, QueryReceivedEventArgs eventArgs);
        DnsMessage GetReceivedQuery(InterfaceProtocolType protocol, QueryReceivedEventArgs eventArgs);
    }
}
