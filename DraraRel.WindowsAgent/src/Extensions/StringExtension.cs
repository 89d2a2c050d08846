using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using System;
using System.Net.NetworkInformation;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class StringExtension
    {
        // remove spaces, dots and ToLower
        public static string CleanDomain(this string @this)
        {
            // Null, empty or blank-looking input (as judged by IsNotEmpty) gives an empty string,
            // never null. Example: " .Foo.Bar. " becomes "foo.bar".
            return !@this.IsNotEmpty() ? string.Empty : @this.Trim().Trim('.').Trim().ToLowerInvariant();
        }

        // remove spaces, dots, and apply ToLower at the end (ie.: 'foo.bar.baz.' )
        public static string CleanDomainEnd(this string @this)
        {
            // Example: "foo.bar.baz. " becomes "foo.bar.baz"; a leading dot stays.
            return !@this.IsNotEmpty() ? string.Empty : @this.TrimEnd().TrimEnd('.').TrimEnd().ToLowerInvariant();
        }

        // remove spaces, dots, and apply ToLower at the start (ie.: '.foo.bar.baz')
        public static string CleanDomainStart(this string @this)
        {
            // Example: " .Foo.bar" becomes "foo.bar"; a trailing dot stays.
            return !@this.IsNotEmpty() ? string.Empty : @this.TrimStart().TrimStart('.').TrimStart().ToLowerInvariant();
        }

        public static DnsClientType ToDnsClientType(this string @this)
        {
            // Matching is case-sensitive and exact; "TCP" or null returns None.
            switch (@this)
            {
                case "tcp-tls": return DnsClientType.DnsOverTls;
                case "udp": return DnsClientType.Udp;
                case "tcp": return DnsClientType.Tcp;
                default: return DnsClientType.None;
            }
        }

        // validates if this string is one of valid ip versions
        public static bool IsValidIpVersion(this string @this)
        {
            // Accepted values ignore case, yet the configuration lookups by ip version match lower
            // case only.
            return @this.IsNotEmpty() && (@this.Equals("ipv4", StringComparison.InvariantCultureIgnoreCase) || @this.Equals("ipv6", StringComparison.InvariantCultureIgnoreCase) || @this.Equals("ipv6-ipv4", StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
