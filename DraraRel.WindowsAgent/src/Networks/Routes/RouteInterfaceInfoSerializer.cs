/*
 * Turns a default-route entry into one text line and back. Serialize escapes each text field and
 * each list item, then joins items with ',' and fields with '|'. Deserialize splits on '|', checks
 * the index and the protocol, and unescapes the rest. Escape and Unescape run in mirrored order so
 * escaped text comes back unchanged, while null and empty text both come back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// One line per interface, fields separated by '|' and list items by ',':
    /// Index|Protocol|Guid|Name|Description|DnsServerType|DhcpNetworkHint|DnsServers|DnsSuffixes|
    /// UniqueDnsSuffixes|IpV4Address|IpV6Address|MacAddress|Fake.
    /// '%', '|', ',' and ';' inside a value are %-escaped, so lines can themselves be joined by ';'.
    /// </summary>
    public class RouteInterfaceInfoSerializer : IRouteInterfaceInfoSerializer
    {
        private const char FieldSeparator = '|';
        private const char ItemSeparator = ',';
        private static readonly string[] Escaped = { "%", "|", ",", ";" };

        public string Serialize(DefaultRouteInterfaceInfo interfaceInfo)
        {
            // Index, protocol and Fake are written as they are, since their text holds no
            // separators; null text fields become empty fields.
            var fields = new[]
            {
                interfaceInfo.Index.ToString(),
                interfaceInfo.InterfaceProtocol.ToString(),
                Escape(interfaceInfo.Guid),
                Escape(interfaceInfo.Name),
                Escape(interfaceInfo.Description),
                Escape(interfaceInfo.DnsServerType),
                Escape(interfaceInfo.DhcpNetworkHint),
                JoinList(interfaceInfo.DnsServers),
                JoinList(interfaceInfo.DnsSuffixes),
                JoinList(interfaceInfo.UniqueDnsSuffixes),
                Escape(interfaceInfo.IpV4Address),
                Escape(interfaceInfo.IpV6Address),
                Escape(interfaceInfo.MacAddress),
                interfaceInfo.Fake.ToString()
            };

            return string.Join(FieldSeparator.ToString(), fields);
        }

        /// <summary>
        /// Null when the line has no valid index and protocol; missing trailing fields stay empty.
        /// </summary>
        public DefaultRouteInterfaceInfo Deserialize(string serial)
        {
            var fields = (serial ?? string.Empty).Trim().Split(FieldSeparator);
            // Enum.TryParse also accepts numbers, so IsDefined is what rejects a protocol such as
            // "99"; names match case-insensitively.
            if (fields.Length < 2 || !int.TryParse(fields[0], out var index) ||
                !Enum.TryParse<InterfaceProtocolType>(fields[1], true, out var protocol) ||
                !Enum.IsDefined(typeof(InterfaceProtocolType), protocol))
            {
                return null;
            }

            // Empty fields read back as null. On a short line, the fields past its end are null
            // and the lists past its end are empty.
            string Field(int i) => i < fields.Length && fields[i].Length > 0 ? Unescape(fields[i]) : null;
            IEnumerable<string> List(int i) => i < fields.Length ? SplitList(fields[i]) : new List<string>();

            return new DefaultRouteInterfaceInfo
            {
                Index = index,
                InterfaceProtocol = protocol,
                Guid = Field(2),
                Name = Field(3),
                Description = Field(4),
                DnsServerType = Field(5),
                DhcpNetworkHint = Field(6),
                DnsServers = ParseIpAddresses(fields.Length > 7 ? fields[7] : null),
                DnsSuffixes = List(8),
                UniqueDnsSuffixes = List(9),
                IpV4Address = Field(10),
                IpV6Address = Field(11),
                MacAddress = Field(12),
                Fake = bool.TryParse(Field(13), out var fake) && fake
            };
        }

        public IEnumerable<string> ParseIpAddresses(string segment)
        {
            return (segment ?? string.Empty).Split(new[] { ItemSeparator, ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(o => Unescape(o).Trim())
                .Where(o => o.Length > 0)
                .ToList();
        }

        private static string JoinList(IEnumerable<string> items)
        {
            // Null or empty items are left out, so they never turn into empty list entries.
            return string.Join(ItemSeparator.ToString(), (items ?? Enumerable.Empty<string>()).Where(o => !string.IsNullOrEmpty(o)).Select(Escape));
        }

        private static List<string> SplitList(string segment)
        {
            return (segment ?? string.Empty).Split(new[] { ItemSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Unescape)
                .ToList();
        }

        private static string Escape(string value)
        {
            // '%' is escaped first, so the '%' of the later escapes is not escaped again. Example:
            // "a|b%" becomes "a|b%25" and then "a%7Cb%25".
            return value == null ? string.Empty : Escaped.Aggregate(value, (s, c) => s.Replace(c, "%" + ((int)c[0]).ToString("X2")));
        }

        private static string Unescape(string value)
        {
            // The reversed order restores '%' last. A literal "%7C" in a value, stored as "%257C",
            // therefore comes back as "%7C" and not as '|'.
            return Enumerable.Reverse(Escaped).Aggregate(value, (s, c) => s.Replace("%" + ((int)c[0]).ToString("X2"), c));
        }
    }
}
