/*
 * Contract for building ARSoft.Tools.Net DnsQueryOptions from a DnsClientType, an Edns0Info and a
 * fakeIpv4 flag. The three GetEdns0Options overloads differ in the query context they receive: the
 * received-query event args, nothing, or a DnsMessage with its requester endpoint. A separate
 * method takes a record sequence and returns it without empty EDNS0 options.
 */
using System.Collections.Generic;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    public interface IEdns0OptionsProvider
    {
        ARSoft.Tools.Net.Dns.DnsQueryOptions GetEdns0Options(ARSoft.Tools.Net.Dns.QueryReceivedEventArgs eventArgs, DnsClientType clientType, Edns0Info eDns0Info, bool fakeIpv4);

        ARSoft.Tools.Net.Dns.DnsQueryOptions GetEdns0Options(DnsClientType clientType, Edns0Info eDns0Info, bool fakeIpv4);

        ARSoft.Tools.Net.Dns.DnsQueryOptions GetEdns0Options(DnsMessage query, DnsClientType clientType, IPEndPoint requester, Edns0Info eDns0Info, bool fakeIpv4);

        IEnumerable<DnsRecordBase> RemoveEmptyEdns0OptionsFromRecords(IEnumerable<DnsRecordBase> records);
    }
}
