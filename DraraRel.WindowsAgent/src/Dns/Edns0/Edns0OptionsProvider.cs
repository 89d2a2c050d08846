using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Dns.Edns0
{
    /// <summary>
    /// Builds the query options for a forwarded lookup. Each non-empty HostInfo value becomes an
    /// UnknownOption with its EDns0LocalOptionType code and the UTF-8 bytes of its text (DateTime as
    /// UTC "yyyy-MM-ddTHH:mm:ssZ", enums as their number, lists comma-joined). The original (Local)
    /// DNS servers get no agent options.
    /// </summary>
    public class Edns0OptionsProvider : IEdns0OptionsProvider
    {
        /// <summary>
        /// The agent's private option codes: they travel between the agent and the filtering
        /// servers only.
        /// </summary>
        private static readonly HashSet<ushort> LocalOptionCodes = new HashSet<ushort>(
            Enum.GetValues(typeof(EDns0LocalOptionType)).Cast<EDns0LocalOptionType>().Select(o => (ushort)o));

        private readonly IConfiguration _configuration;

        public Edns0OptionsProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public DnsQueryOptions GetEdns0Options(QueryReceivedEventArgs eventArgs, DnsClientType clientType, Edns0Info eDns0Info, bool fakeIpv4)
        {
            return GetEdns0Options(eventArgs?.Query as DnsMessage, clientType, eventArgs?.RemoteEndpoint, eDns0Info, fakeIpv4);
        }

        public DnsQueryOptions GetEdns0Options(DnsClientType clientType, Edns0Info eDns0Info, bool fakeIpv4)
        {
            return GetEdns0Options(null, clientType, null, eDns0Info, fakeIpv4);
        }

        /// <summary>
        /// The requester, when it is another machine or one of this machine's own addresses, takes
        /// the place of the host's IpV4Address, IpV6Address and ClientMac; a loopback requester is
        /// this host, so its HostInfo values stand. fakeIpv4 fills a missing IPv4 address with
        /// configuration.FakeIpv4Address, so the filtering server always gets one.
        /// </summary>
        public DnsQueryOptions GetEdns0Options(DnsMessage query, DnsClientType clientType, IPEndPoint requester, Edns0Info eDns0Info, bool fakeIpv4)
        {
            var options = new DnsQueryOptions
            {
                IsRecursionDesired = query?.IsRecursionDesired ?? true
            };

            if (clientType == DnsClientType.None || clientType == DnsClientType.Local || clientType == DnsClientType.LocalIpv6)
            {
                return options;
            }

            var values = new SortedDictionary<EDns0LocalOptionType, byte[]>();
            foreach (var entry in eDns0Info?.HostInfo ?? Enumerable.Empty<KeyValuePair<EDns0LocalOptionType, object>>())
            {
                var text = ToText(entry.Value);
                if (text.IsNotEmpty())
                {
                    values[entry.Key] = Encoding.UTF8.GetBytes(text);
                }
            }

            values[EDns0LocalOptionType.AvailableDnsClientType] = Encoding.UTF8.GetBytes(((int)clientType).ToString(CultureInfo.InvariantCulture));

            var requesterAddresses = GetRequesterAddresses(requester, eDns0Info);
            if (requesterAddresses != null)
            {
                SetOrRemove(values, EDns0LocalOptionType.IpV4Address, requesterAddresses.Ipv4Address);
                SetOrRemove(values, EDns0LocalOptionType.IpV6Address, requesterAddresses.Ipv6Address);
                SetOrRemove(values, EDns0LocalOptionType.ClientMac, requesterAddresses.MacAddress);
            }

            if (fakeIpv4 && !values.ContainsKey(EDns0LocalOptionType.IpV4Address) && _configuration.FakeIpv4Address != null)
            {
                values[EDns0LocalOptionType.IpV4Address] = Encoding.UTF8.GetBytes(_configuration.FakeIpv4Address.ToString());
            }

            var optRecord = new OptRecord();
            optRecord.Options.AddRange(values.Select(o => new UnknownOption((EDnsOptionType)(ushort)o.Key, o.Value)));
            options.EDnsOptions = optRecord;

            return options;
        }

        /// <summary>
        /// OPT records are copied without their empty options and without the agent's private
        /// options (echoed by the filtering servers), so neither reaches the client that asked.
        /// Other records pass unchanged.
        /// </summary>
        public IEnumerable<DnsRecordBase> RemoveEmptyEdns0OptionsFromRecords(IEnumerable<DnsRecordBase> records)
        {
            return records.OrEmpty().Select(record =>
            {
                if (!(record is OptRecord optRecord))
                {
                    return record;
                }

                var cleanRecord = new OptRecord(optRecord.UdpPayloadSize) { TimeToLive = optRecord.TimeToLive };
                cleanRecord.Options.AddRange(optRecord.Options.Where(o =>
                    o.Data != null && o.Data.Length > 0 && !LocalOptionCodes.Contains((ushort)o.Type)));

                return cleanRecord;
            }).ToList();
        }

        /// <summary>
        /// Null for a loopback requester or none. Otherwise its address (UTF-8 text, like the
        /// HostInfo values) and, when it is one of this machine's addresses (LocalIpAddresses maps it
        /// to an interface index), the MAC address of that interface from BackupData.
        /// </summary>
        private static RequesterAddresses GetRequesterAddresses(IPEndPoint requester, Edns0Info eDns0Info)
        {
            if (requester?.Address == null || IPAddress.IsLoopback(requester.Address))
            {
                return null;
            }

            var address = requester.Address.IsIPv4MappedToIPv6 ? requester.Address.MapToIPv4() : requester.Address;
            var addressText = address.ToString();
            var result = new RequesterAddresses();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                result.Ipv4Address = Encoding.UTF8.GetBytes(addressText);
            }
            else
            {
                result.Ipv6Address = Encoding.UTF8.GetBytes(addressText);
            }

            if (eDns0Info?.LocalIpAddresses != null && eDns0Info.BackupData != null &&
                eDns0Info.LocalIpAddresses.TryGetValue(addressText, out var index) &&
                eDns0Info.BackupData.TryGetValue(index, out var interfaces))
            {
                var macAddress = interfaces.OrEmpty().Select(o => o.MacAddress).FirstOrDefault(o => o.IsNotEmpty());
                if (macAddress != null)
                {
                    result.MacAddress = Encoding.UTF8.GetBytes(macAddress);
                }
            }

            return result;
        }

        private static void SetOrRemove(IDictionary<EDns0LocalOptionType, byte[]> values, EDns0LocalOptionType type, IEnumerable<byte> value)
        {
            if (value.IsNotEmpty())
            {
                values[type] = value.ToArray();
            }
            else
            {
                values.Remove(type);
            }
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case DateTime dateTime:
                    return dateTime == default(DateTime)
                        ? null
                        : dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                case Enum enumValue:
                    return Convert.ToInt64(enumValue, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case IEnumerable items:
                    return string.Join(",", items.Cast<object>().Select(ToText).Where(o => o.IsNotEmpty()));
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
