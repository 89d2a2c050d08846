using System;
using System.Collections.Generic;
using System.Linq;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class CollectionExtension
    {
        // return a collection of dns client types removing DnsClientType.None
        public static IEnumerable<DnsClientType> ToValidDnsClientTypes(this IEnumerable<string> @this)
        {
            return @this.ToDnsClientTypes().Where(o => o != DnsClientType.None);
        }

        // return a collection of dns client types
        public static IEnumerable<DnsClientType> ToDnsClientTypes(this IEnumerable<string> @this)
        {
            return @this.Select(o => o.ToDnsClientType());
        }

        // return a collection of valid dns record types removing RecordType.Invalid
        public static IEnumerable<RecordType> ToValidDnsRecordTypes(this IEnumerable<string> @this)
        {
            // Parsing ignores case; names that fail to parse become Invalid and are filtered out
            // rather than throwing.
            return @this
                .Select(o => Enum.TryParse<RecordType>(o, true, out var result) ? result : RecordType.Invalid)
                .Where(o => o != RecordType.Invalid);
        }
    }
}
