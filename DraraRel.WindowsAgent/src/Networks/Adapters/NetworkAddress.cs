/*
 * Holds the unspecified-address strings for IPv4 and IPv6 as named constants.
 */
namespace DraraRel.WindowsAgent.Networks.Adapters
{
    public class NetworkAddress
    {
		public const string EmptyIpv4 = "0.0.0.0";

        public const string EmptyIpv6 = "::";
    }
}
