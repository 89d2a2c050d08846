/*
 * Turns a DnsClientType into a display label for logs and user-facing text. The four known members
 * get fixed labels, and any other value falls back to its enum name.
 */
using DraraRel.WindowsAgent.Common.Dns;


namespace DraraRel.WindowsAgent.Extensions
{
    public static class DnsClientTypeExtension
    {
        public static string ToFriendlyString(this DnsClientType @this)
        {
            switch (@this)
            {
                case DnsClientType.DnsOverTls:
                    return "DNS over TLS";

                case DnsClientType.Udp:
                    return "UDP";

                case DnsClientType.Tcp:
                    return "TCP";

                case DnsClientType.Local:
                    return "Local";
            }
            // Values without a case above end here. Enum.ToString gives the member name, or the
            // bare number if the value matches no member.
            return @this.ToString();
        }
    }
}
